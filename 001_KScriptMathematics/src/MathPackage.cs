/*
 * Registers the maths commands, variables and methods of a script package with a PackageBuilder:
 * constants, one-argument functions wrapped by One, exact whole-number commands over BigInteger,
 * unit conversion, random numbers and statistics. @random, @pick and @shuffle all draw from one
 * generator that Rng reads from the host's Items under SeededKey, which @random_seed() replaces,
 * falling back to Random.Shared. Every statistic goes through Numbers, and all but @sum through
 * NonEmpty as well, so it gets a fresh list of doubles that Median and @percentile may sort in
 * place. Examples for the entries registered without one are attached last by RegisterExamples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Mathematics;

/// <summary>The maths package: roots, rounding, trigonometry, logarithms, random
/// numbers and basic statistics.</summary>
public sealed class MathPackage : KScriptPackage
{
    // The key of the generator installed with @random_seed().
    private const string SeededKey = "KScript.Math.Seeded";

    // The largest whole number a double holds exactly.
    private const double LargestWhole = 9007199254740992d;

    /// <inheritdoc />
    public override string Name => "KScript.Math";

    /// <inheritdoc />
    public override string Description => "Roots, powers, trigonometry, logarithms, random numbers and statistics.";

    // The generator installed with @random_seed(), or the shared one.
    private static Random Rng(CallContext c) => c.Host.Items.GetValueOrDefault(SeededKey) as Random ?? Random.Shared;

    // An exact whole number from a `whole number` it was declared over, or any
    // number with its fraction cut off.
    private static BigInteger BigWhole(CallContext c, int index) =>
        WholeNumbers.TryWhole(c.Arg(index), out BigInteger whole)
            ? whole
            : double.IsFinite(c.Num(index))
                ? new BigInteger(Math.Truncate(c.Num(index)))
                : throw c.Error(
                    $"{c.Display} works with whole numbers, but got {Values.Describe(c.Arg(index))}.",
                    "Argument"
                );

    // A 64-bit whole number, for functions that really need one.
    private static long Whole(CallContext c, int index)
    {
        // NaN is rejected outright, and Math.Abs(infinity) is above LargestWhole, so both
        // infinities fail the same test. The cast truncates toward zero: 3.7 gives 3 and -3.7
        // gives -3.
        double value = c.Num(index);
        return double.IsNaN(value) || Math.Abs(value) > LargestWhole
            ? throw c.Error(
                $"{c.Display} works with whole numbers up to {Values.FormatNumber(LargestWhole)}, but got {Values.FormatNumber(value)}.",
                "Argument"
            )
            : (long)value;
    }

    /// <inheritdoc />
    protected override void Register(PackageBuilder p)
    {
        // The value delegates ignore both parameters and hand back the constant each time they are
        // read.
        p.Variable("pi", "number", "π, about 3.14159.", (_, _) => Math.PI);
        p.Variable("e", "number", "e, about 2.71828.", (_, _) => Math.E);
        p.Variable("tau", "number", "τ (2π), about 6.28318.", (_, _) => Math.Tau);

        // Only sqrt gets its example here; the other one-argument entries get theirs from
        // RegisterExamples.
        One(p, "sqrt", "The square root.", Math.Sqrt, "<echo>{ @sqrt(2) }</echo>");
        One(p, "cbrt", "The cube root.", Math.Cbrt);
        One(p, "abs", "The number without its sign.", Math.Abs);
        // NaN is checked first because Math.Sign throws an ArithmeticException for NaN, so the
        // script would otherwise get an exception instead of NaN back.
        One(p, "sign", "-1, 0 or 1.", x => double.IsNaN(x) ? double.NaN : Math.Sign(x));
        One(p, "exp", "e to the power of the number.", Math.Exp);

        One(p, "sin", "The sine of an angle in radians.", Math.Sin);
        One(p, "cos", "The cosine of an angle in radians.", Math.Cos);
        One(p, "tan", "The tangent of an angle in radians.", Math.Tan);
        One(p, "asin", "The angle in radians whose sine is the number.", Math.Asin);
        One(p, "acos", "The angle in radians whose cosine is the number.", Math.Acos);
        One(p, "atan", "The angle in radians whose tangent is the number.", Math.Atan);
        // 180 degrees times π over 180 gives π; @degrees below is the exact inverse.
        One(p, "radians", "Degrees to radians.", x => x * Math.PI / 180);
        One(p, "degrees", "Radians to degrees.", x => x * 180 / Math.PI);

        // Floor, ceiling and truncation differ only on fractions: -7.9 floors to -8, ceils to -7
        // and truncates to -7.
        One(p, "floor", "Rounded down.", Math.Floor);
        One(p, "ceil", "Rounded up.", Math.Ceiling);
        One(p, "trunc", "With the fraction removed.", Math.Truncate);

        p.Command(
            "convert_length", "value, from, to",
            "A length in other units: @convert_length(12, in, cm) is 30.48. Units: mm, cm, m, km, in, ft, yd, mi, pt and px (at 96 per inch).",
            "number",
            c =>
            {
                // Both units are looked up before any arithmetic, so an unknown unit in either
                // place throws before a number is read.
                double from = LengthUnit(c.Str(1), c), to = LengthUnit(c.Str(2), c);
                // Metres are the common scale: 12 in becomes 12 × 0.0254 / 0.01 = 30.48 cm.
                // Rounding to 10 decimals removes binary float noise such as 30.479999999999997.
                return Math.Round(c.Num(0) * from / to, 10);
            },
            "@convert_length(12, 'in', 'cm')"
        );

        // As with Math.Atan2, y comes first: @atan2(1, 1) is π/4, which is 45 degrees.
        p.Command("atan2", "y, x", "The angle in radians of the point (x, y).", "number",
            c => Math.Atan2(c.Num(0), c.Num(1)));
        // (3, 4) gives sqrt(9 + 16) = 5.
        p.Command("hypot", "x, y", "The length of the hypotenuse: sqrt(x² + y²).", "number",
            c => Math.Sqrt(c.Num(0) * c.Num(0) + c.Num(1) * c.Num(1)));
        // The base is used only when a second argument is present: @logarithm(8, base: 2) is 3,
        // and @logarithm(8) is ln 8.
        p.Command(
            "logarithm", "number, base?", "The logarithm: natural (base e) unless a base is given.",
            "number", c => c.Has(1) ? Math.Log(c.Num(0), c.Num(1)) : Math.Log(c.Num(0))
        );
        p.Command("log10", "number", "The base 10 logarithm.", "number", c => Math.Log10(c.Num(0)));
        p.Command("log2", "number", "The base 2 logarithm.", "number", c => Math.Log2(c.Num(0)));
        // The digit count is clamped to 0..15 because Math.Round throws for a digit count outside
        // that range; -2 becomes 0 and 20 becomes 15.
        p.Command(
            "round", "number, digits?",
            "Rounded to a number of decimal places (0 by default). Halves round away from zero.",
            "number",
            c => Math.Round(c.Num(0), Math.Clamp(c.Int(1, 0), 0, 15), MidpointRounding.AwayFromZero)
        );
        p.Command(
            "clamp", "number, min, max", "The number kept between min and max.", "number",
            c =>
            {
                // min and max are checked first because Math.Clamp throws an ArgumentException
                // when min exceeds max; this turns that case into a script error.
                double min = c.Num(1), max = c.Num(2);
                return min > max
                    ? throw c.Error($"@clamp() needs min ({min}) to be at most max ({max}).", "Argument")
                    : Math.Clamp(c.Num(0), min, max);
            }
        );

        // WHOLE NUMBERS ARE EXACT
        //
        // These work with the whole number they are given, at any size, and hand
        // back exactly what they were given: @gcd(12, 18) is 6, not
        // 6.0000000000000001.

        p.Command(
            "gcd", "a, b",
            "The greatest common divisor of two whole numbers, exact at any size.", "number",
            c => WholeNumbers.Settle(BigInteger.GreatestCommonDivisor(BigWhole(c, 0), BigWhole(c, 1)))
        );
        // BigWhole gives each argument as an exact BigInteger, so no size limit applies.
        p.Command(
            "lcm", "a, b",
            "The least common multiple of two whole numbers, exact at any size: @lcm(4, 6) is 12.",
            "number",
            c =>
            {
                BigInteger a = BigWhole(c, 0), b = BigWhole(c, 1);
                // Zero is handled first because GCD(0, 0) is 0 and the division would throw.
                // Dividing before multiplying keeps the intermediate small, and Abs drops a
                // negative sign: (4, 6) gives 4 / 2 × 6 = 12, and (-4, 6) also gives 12.
                return a.IsZero || b.IsZero ? 0d : WholeNumbers.Settle(BigInteger.Abs(a / BigInteger.GreatestCommonDivisor(a, b) * b));
            }
        );
        p.Command(
            "factorial", "n", "n! for a whole number from 0 to 5000, exact.", "number",
            c =>
            {
                // The 5000 cap bounds both the loop and the size of the BigInteger it builds.
                int count = c.Int(0);
                if (count is < 0 or > 5000)
                {
                    throw c.Error($"@factorial() needs a whole number from 0 to 5000, but got {count}.", "Argument");
                }

                BigInteger result = BigInteger.One;
                // The loop starts at 2, so for 0 and 1 it never runs and the result stays 1: 5
                // gives 2 × 3 × 4 × 5 = 120.
                for (int i = 2; i <= count; i++)
                {
                    result *= i;
                }

                return WholeNumbers.Settle(result);
            }
        );

        // RANDOM NUMBERS
        //
        // Without a seed each run differs. @random_seed() makes the sequence
        // repeat.

        p.Command(
            "random", "low?, high?",
            "A random number: from 0 up to 1 with no arguments, or a whole number from low to high (both included).",
            "number",
            c =>
            {
                if (!c.Has(0))
                {
                    // With no arguments the result is a fraction from 0 inclusive to 1 exclusive.
                    return Rng(c).NextDouble();
                }

                // One argument is the high end with low 0, so @random(6) is 0..6, while @random(1,
                // 6) is 1..6. Whole caps both ends at 2^53, which is what makes high + 1 below
                // safe from long overflow.
                long low = c.Has(1) ? Whole(c, 0) : 0L, high = c.Has(1) ? Whole(c, 1) : Whole(c, 0);
                // NextInt64 excludes its upper bound, hence high + 1: (1, 6) draws from 1 through
                // 6.
                return low > high
                    ? throw c.Error($"@random() needs low ({low}) to be at most high ({high}).", "Argument")
                    : (double)Rng(c).NextInt64(low, high + 1L);
            },
            "<let name=\"roll\" value=\"@random(1, 6)\" />"
        );
        // RandomBytes always uses the system's cryptographic generator and never the seeded one,
        // so @random_seed() has no effect on it.
        p.Command(
            "random_bytes", "count: number, format?: 'hex'|base64url",
            "Generates 1 to 65536 bytes with the operating system's cryptographic random generator. Returns lowercase hex by default, or unpadded base64url.",
            "string", RandomBytes, "@random_bytes(16, format: hex)->count()"
        );
        // The new generator is stored in the host's Items, so every later Rng call on that host
        // draws from it. The same seed gives the same sequence on the same runtime.
        p.Command(
            "random_seed", "seed", "Makes @random(), @pick() and @shuffle() repeat the same sequence, for tests.",
            "null", c => { c.Host.Items[SeededKey] = new Random(c.Int(0)); return null; }
        );

        // INDEPENDENT, REPEATABLE STREAMS
        //
        // @random_seed() replaces the host's one generator, which every script
        // draws from. A puzzle made for one person needs the same numbers today
        // and in a year while the rest keeps drawing, so each generator keeps its
        // own state.
        foreach ((string method, string use, string description, string type) in SeededRandom.Methods)
        {
            // Each method named in SeededRandom.Methods is registered on the random_generator type
            // and dispatched by name. The foreach variable is fresh for each iteration in C#, so
            // every closure keeps its own method name.
            p.Method("random_generator", method, use, description, type, (t, c) => ((SeededRandom)t).Invoke(c, method));
        }

        // The seed argument is converted to text and handed to SeedBytes, which turns it into the
        // bytes that build the generator.
        p.Command(
            "random_generator", "seed: string",
            "A random generator that gives the same numbers for the same seed, on every machine and in every version, to rebuild something later from its seed (a puzzle made for one person, a test's data). The seed is hex text of at least 16 bytes, such as $id->hmac($secret). ->next() gives a whole number from 0 to 4294967295, ->float() a fraction below 1, ->int(low, high), ->pick(list) and ->shuffle(list). It is sfc32, run 15 times first; it isn't for secrets.",
            "random_generator",
            c => new SeededRandom(SeededRandom.SeedBytes(c, Values.ToStr(c.Arg(0, "seed")))),
            "<let name=\"rng\" value=\"@random_generator('player-7'->hmac('season-1'))\" />\n<echo>{ $rng->int(1, 6) }</echo>"
        );
        p.Command(
            "pick", "list", "A random item from a list.", "any",
            c =>
            {
                // An empty list is refused first: Next(0) returns 0, and indexing item 0 of an
                // empty list would throw.
                List<object> items = c.List(0);
                return items.Count == 0
                    ? throw c.Error("@pick() needs a list with at least one item.", "Argument")
                    : items[Rng(c).Next(items.Count)];
            }
        );
        p.Command(
            "shuffle", "list", "A copy of a list in random order.", "list",
            c =>
            {
                // The copy is shuffled, so the caller's list keeps its order.
                List<object> items = new(c.List(0));
                // This is a Fisher–Yates shuffle: walking from the last item down, each position
                // is swapped with a random one at or before it, j in 0..i, so every order is
                // equally likely.
                for (int i = items.Count - 1; i > 0; i--)
                {
                    int j = Rng(c).Next(i + 1);
                    (items[i], items[j]) = (items[j], items[i]);
                }

                return items;
            }
        );

        // STATISTICS
        //
        // None of these grow a list in a loop: they read the whole list once.
        // `values...` is a list, or the numbers written one by one.

        p.Command("sum", "values...", "The total of the numbers (or of one list).", "number",
            c => Numbers(c).Sum());
        // @sum uses Numbers rather than NonEmpty, so an empty input sums to 0, while @average and
        // the other statistics refuse it.
        p.Command("average", "values...", "The mean of the numbers (or of one list).", "number",
            c => NonEmpty(c).Average());
        p.Command("median", "values...", "The middle number (or the mean of the two middle numbers).",
            "number", c => Median(NonEmpty(c)));
        p.Command("stdev", "values...", "The population standard deviation.", "number",
            c => StdDev(NonEmpty(c)));
        p.Command("variance", "values...", "The population variance: the mean of the squared distances from the mean.",
            "number", c => Variance(NonEmpty(c)));
        // Equal values are grouped, then ordered by count descending and value ascending. For 3,
        // 1, 4, 1, 5 the value 1 appears twice and wins; for 2, 1 both appear once and 1, the
        // smaller, is chosen.
        p.Command("mode", "values...", "The number that occurs most often. When several tie, the smallest of them.",
            "number",
            c => NonEmpty(c).GroupBy(x => x).OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
                .First().Key);
        p.Command("percentile", "values: list, p: number",
            "The value below which p percent of the numbers fall, from 0 to 100, between neighbours when it falls between two: @percentile($times, 95).", "number",
            c =>
            {
                double percent = c.Num(1);
                if (percent is < 0 or > 100)
                {
                    throw c.Error($"@percentile() needs p from 0 to 100, not {Values.FormatNumber(percent)}.", "Argument");
                }

                // NonEmpty returns a new list, so sorting it in place leaves the script's list
                // untouched.
                List<double> numbers = NonEmpty(c, c.List(0));
                numbers.Sort();
                // The position is interpolated between neighbours. For [12, 15, 20, 22, 30, 41,
                // 95] at 90, the position is 0.9 × 6 = 5.4, giving lower 5 and upper 6, so the
                // result is 41 + (95 − 41) × 0.4 = 62.6.
                double position = percent / 100 * (numbers.Count - 1);
                // The upper index is capped at the last item: at p = 100, or with a single number,
                // lower and upper are the same item.
                int lower = (int)Math.Floor(position), upper = Math.Min(lower + 1, numbers.Count - 1);
                return numbers[lower] + (numbers[upper] - numbers[lower]) * (position - lower);
            });
        // These list methods receive their target list directly rather than reading arguments.
        p.Method("list", "median", "", "The middle number in the list.", "number", (t, c) => Median(NonEmpty(c, (List<object>)t)));
        p.Method("list", "stdev", "", "The population standard deviation of the list.", "number", (t, c) => StdDev(NonEmpty(c, (List<object>)t)));
        p.Method("number", "sqrt", "", "The square root.", "number", (t, _) => Math.Sqrt(Values.ToNumber(t, "->sqrt()")));

        // This runs after every entry above is registered, so each example attaches to an entry
        // that already exists.
        RegisterExamples(p);
    }

    // Examples for the entries registered without one.
    private static void RegisterExamples(PackageBuilder p)
    {
        p.Examples(
            ("random_generator->next", "<let name=\"rng\" value=\"@random_generator('000102030405060708090a0b0c0d0e0f')\" />\n<echo>{ $rng->next() }</echo>"),
            ("random_generator->float", "<let name=\"rng\" value=\"@random_generator('000102030405060708090a0b0c0d0e0f')\" />\n<echo>{ $rng->float() }</echo>"),
            ("random_generator->int", "<let name=\"rng\" value=\"@random_generator('000102030405060708090a0b0c0d0e0f')\" />\n<echo>{ $rng->int(1, 6) }</echo>"),
            ("random_generator->pick", "<let name=\"rng\" value=\"@random_generator('000102030405060708090a0b0c0d0e0f')\" />\n<echo>{ $rng->pick(['red', 'green', 'blue']) }</echo>"),
            ("random_generator->shuffle", "<let name=\"rng\" value=\"@random_generator('000102030405060708090a0b0c0d0e0f')\" />\n<echo>{ $rng->shuffle([1, 2, 3, 4]) }</echo>"));

        p.Examples(
            ("@cbrt", "@cbrt(27)"),
            ("@abs", "@abs(-4.5)"),
            ("@sign", "[@sign(-3), @sign(0), @sign(8)]"),
            ("@exp", "@exp(1)->round(digits: 5)"),
            ("@sin", "@sin(@radians(30))->round(digits: 3)"),
            ("@cos", "@cos(0)"),
            ("@tan", "@tan(@radians(45))->round(digits: 3)"),
            ("@asin", "@degrees(@asin(1))"),
            ("@acos", "@degrees(@acos(0))"),
            ("@atan", "@degrees(@atan(1))"),
            ("@radians", "@radians(180)->round(digits: 4)"),
            ("@degrees", "@degrees($pi)"),
            ("@floor", "@floor(7.9)"),
            ("@ceil", "@ceil(7.1)"),
            ("@trunc", "@trunc(-7.9)"),
            ("@atan2", "@degrees(@atan2(1, 1))"),
            ("@hypot", "@hypot(3, 4)"),
            ("@logarithm", "@logarithm(8, base: 2)"),
            ("@log10", "@log10(1000)"),
            ("@log2", "@log2(1024)"),
            ("@round", "@round(2.675, digits: 2)"),
            ("@clamp", "@clamp(120, min: 0, max: 100)"),
            ("@gcd", "@gcd(12, 18)"),
            ("@lcm", "@lcm(4, 6)"),
            ("@factorial", "@factorial(5)"),
            ("@random_seed", "<do>@random_seed(42)</do>\n<echo>{ @random(low: 1, high: 100) } (the same every run, with seed 42)</echo>"),
            ("@pick", "@pick(['rock', 'paper', 'scissors'])"),
            ("@shuffle", "@shuffle([1, 2, 3, 4, 5])"),
            ("@sum", "@sum(1, 2, 3, 4)"),
            ("@average", "@average(2, 4, 9)"),
            ("@median", "@median(3, 1, 4, 1, 5)"),
            ("@stdev", "@stdev(2, 4, 4, 4, 5, 5, 7, 9)->round(digits: 3)"),
            ("@variance", "@variance(2, 4, 4, 4, 5, 5, 7, 9)"),
            ("@mode", "@mode(3, 1, 4, 1, 5)"),
            ("@percentile", "@percentile([12, 15, 20, 22, 30, 41, 95], 90)"),
            ("list->median", "[3, 1, 4, 1, 5]->median()"),
            ("list->stdev", "[2, 4, 4, 4, 5, 5, 7, 9]->stdev()->round(digits: 3)"),
            ("number->sqrt", "16->sqrt()"));
    }

    // One number in, one number out.
    private static void One(PackageBuilder p, string name, string description, Func<double, double> f, string? example = null) =>
        p.Command(name, "number", description, "number", c => f(c.Num(0)), example);

    // Secure bytes in lower-case hex or URL-safe base64 without padding, so a
    // script can make a nonce, a session id or a password-reset token without ever
    // choosing an insecure generator.
    private static string RandomBytes(CallContext c)
    {
        double count = c.Num(0);
        // The count is checked as a double before the cast, so 2.5, 0, 70000 and NaN are all
        // refused without truncating.
        if (count is < 1 or > 65536 || count != Math.Truncate(count))
        {
            throw c.Error(
                "@random_bytes() needs a whole byte count from 1 to 65536.",
                "Argument"
            );
        }

        // When no format is given, the default is hex.
        string format = c.Str(1, "hex");
        if (format is not ("hex" or "base64url"))
        {
            throw c.Error("@random_bytes() format must be 'hex' or 'base64url'.", "Argument");
        }

        byte[] bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes((int)count);
        // Hex gives two characters per byte, so 16 bytes become 32 characters. For base64url the
        // padding is stripped and + and / are mapped to - and _, so 16 bytes give 22 characters
        // instead of 24.
        return format == "hex"
            ? Convert.ToHexString(bytes).ToLowerInvariant()
            : Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    // The numbers to take part in a statistic: the written ones, or the single
    // list, in their own order. Only numbers, by design.
    private static List<double> Numbers(CallContext c, List<object>? list = null)
    {
        // A single argument that unwraps to a list is used as the values, so @sum([1, 2]) and
        // @sum(1, 2) agree. Anything else uses every argument as written.
        IReadOnlyList<object> values = list
            ?? (c.Count == 1 && Values.Unwrap(c.Arg(0)) is List<object> one ? one : c.Args);

        // Items are numbered from 1 in the conversion label, so an error names the item the script
        // author sees.
        return [.. values.Select((x, i) => Values.ToNumber(x, $"Item {i + 1} of {c.Display}"))];
    }

    // The same, refusing the empty case every statistic shares.
    private static List<double> NonEmpty(CallContext c, List<object>? list = null)
    {
        // This check is shared by average, median, stdev, variance, mode and percentile.
        List<double> numbers = Numbers(c, list);
        return numbers.Count == 0
            ? throw c.Error($"{c.Display} needs at least one number.", "Argument")
            : numbers;
    }

    // Sorts in place: the caller owns its own copy.
    private static double Median(List<double> numbers)
    {
        // After sorting, an odd count takes the middle item: 3, 1, 4, 1, 5 becomes 1, 1, 3, 4, 5,
        // and index 2 gives 3. An even count averages the two middle items: [1, 2, 3, 4] gives (2
        // + 3) / 2 = 2.5.
        numbers.Sort();
        int middle = numbers.Count / 2;
        return numbers.Count % 2 == 1 ? numbers[middle] : (numbers[middle - 1] + numbers[middle]) / 2;
    }

    /// <summary>
    /// This is the population form, dividing by n: for 2, 4, 4, 4, 5, 5, 7, 9 the variance is 4, so
    /// this gives 2.
    /// </summary>
    private static double StdDev(List<double> numbers) => Math.Sqrt(Variance(numbers));

    // The mean of the squared distances from the mean: the mean first, then each
    // difference squared and summed.
    private static double Variance(List<double> numbers)
    {
        // The mean is computed in a first pass, then the squared distances in a second. For 2, 4,
        // 4, 4, 5, 5, 7, 9 the mean is 5, the squares sum to 32, and 32 / 8 = 4.
        double mean = numbers.Average();
        return numbers.Sum(x => (x - mean) * (x - mean)) / numbers.Count;
    }

    // Each unit of length in metres.
    private static double LengthUnit(string unit, CallContext c) => unit.Trim().ToLowerInvariant() switch
    {
        "mm" => 0.001,
        "cm" => 0.01,
        "m" => 1.0,
        "km" => 1000.0,
        "in" => 0.0254,
        "ft" => 0.3048,
        "yd" => 0.9144,
        "mi" => 1609.344,
        // One point is a seventy-second of an inch, i.e. 0.0254 m / 72.
        "pt" => 0.0254 / 72,
        // One CSS pixel is 0.0254 m / 96, which is no neat decimal at all.
        "px" => 0.0254 / 96,
        _ => throw c.Error($"'{unit}' isn't a length unit. Use mm, cm, m, km, in, ft, yd, mi, pt or px.", "Value"),
    };
}

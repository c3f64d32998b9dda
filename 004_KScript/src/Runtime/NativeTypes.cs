using System.Collections.ObjectModel;
using System.Numerics;
using System.Text.RegularExpressions;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// The money native type: a fixed-point amount in one currency.
/// A currency is a money value with an amount of zero, so it owns the ISO list and the lookups.
/// </summary>
public sealed class MoneyType : NativeType
{
    private static readonly Dictionary<char, string> Symbols = new() { ['£'] = "GBP", ['$'] = "USD", ['€'] = "EUR", ['¥'] = "JPY" };

    // All an anchored NativeText regex: compile once, not on every Parse.
    private static readonly Regex SymbolFirst = new(@"^(?<neg>-)?(?<sym>[£$€¥])\s*(?<num>-?[0-9][0-9.,]*)$", RegexOptions.CultureInvariant);
    private static readonly Regex CodeFirst = new(@"^(?<code>[A-Za-z]{3})\s*(?<num>-?[0-9][0-9.,]*)$", RegexOptions.CultureInvariant);
    private static readonly Regex CodeLast = new(@"^(?<num>-?[0-9][0-9.,]*)\s*(?<code>[A-Za-z]{3})$", RegexOptions.CultureInvariant);
    private static readonly Regex Plain = new(@"^[0-9]+(\.[0-9]+)?$", RegexOptions.CultureInvariant);
    private static readonly Regex Grouped = new(@"^[0-9]{1,3}(,[0-9]{3})+(\.[0-9]+)?$", RegexOptions.CultureInvariant);

    public override string Name => "money";
    public override string Description => "An amount with a currency. Write GBP9.50 directly in expressions. Typed money also accepts text such as 'GBP 9.50', '£9.50' and '$12'. "
        + "Displays the code and the currency's decimal places.";
    public override string Example => "GBP9.50";
    public override RawText RawText => RawText.Word;
    public override IReadOnlyList<string> Options => ["rates"];
    public override IReadOnlyList<string> StringMethods => [];
    public override IReadOnlyList<string> Completions => [];
    /// <summary>
    /// Rates tables take no part in equality.
    /// </summary>
    public override Equality Equality => Equality.By((a, b) => Code(a) == Code(b) && Amount(a) == Amount(b));
    /// <summary>
    /// Same() throws for different currencies, so amounts in two currencies can't be ordered.
    /// Equality just reports them unequal.
    /// </summary>
    public override Ordering Ordering => Ordering.By((a, b) => Amount(a).CompareTo(Amount(Same(a, b, "compare"))));
    public override Iteration Iteration => Iteration.None;

    protected override void DeclareOperators(NativeOperators o) => o
        .BinaryInHost("+", "money", "money", "money",
            "Adds in the left currency. For a foreign amount, uses the left amount's rates table, then "
            + "@set_exchange_rate() or the project's money.exchange_rates setting.",
            (a, b, host, directory) => Add(a, b, host, directory))
        .Binary("-", "money", "money", "money", "The second amount taken from the first, in one currency: GBP 10 - GBP 0.50 is GBP 9.50.",
            (a, b) => Of(Amount(a) - Amount(Same(a, b, "subtract")), a))
        .Binary("*", "money", "number", "money", "The amount times a number, rounded to the currency's smallest unit: GBP 9.50 * 3 is GBP 28.50.",
            (a, b) => Of(Amount(a) * Factor((double)b), a))
        .Binary("*", "number", "money", "money", "The amount times a number, rounded to the currency's smallest unit: 3 * GBP 9.50 is GBP 28.50.",
            (a, b) => Of(Factor((double)a) * Amount(b), b))
        .Binary("/", "money", "number", "money", "The amount divided by a number, rounded to the currency's smallest unit: GBP 10 / 4 is GBP 2.50. Use ->split(n) to share it without losing pennies.",
            (a, b) => Of(Amount(a) / Divisor(Factor((double)b)), a))
        .Binary("/", "money", "money", "number", "How many times the second amount fits in the first, in one currency: GBP 10 / GBP 2.50 is 4.",
            (a, b) => (double)(Amount(a) / Divisor(Amount(Same(a, b, "divide")))))
        .Binary("~/", "money", "money", "number", "How many whole times the second amount fits in the first, in one currency: GBP 10 ~/ GBP 3 is 3.",
            (a, b) => (double)Math.Floor(Amount(a) / Divisor(Amount(Same(a, b, "divide")))))
        .Negate("money", "The amount with its sign turned over: -GBP 9.50 is GBP -9.50.", v => Of(-Amount(v), v))
        .Falsy("An amount of 0 (GBP 0.00) is false; every other amount is true.", v => Amount(v) == 0m);

    protected override void DeclareListMembers(NativeListMembers l) => l
        .Method("total", "", "Adds the amounts in list order in the first currency, using the same exchange rates and rounding as +. "
            + "An empty list gives null.", "money",
            (items, c) => items.Skip(1).Aggregate(items.FirstOrDefault(), (sum, x) => Add(sum, x, c.Host, c.Module?.Directory)),
            """
            <let name="x" type="money[]" value="['GBP 9.50', 'GBP 0.50']" />
            <echo>{ $x->total() }</echo>
            """);

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Field("amount", "number", "The amount as a number, without the currency: 9.5 for GBP 9.50.",
            (t, _) => (double)Amount(t),
            """
            <let name="x" type="money" value="'GBP 10.00'" />
            <echo>{ $x.amount }</echo>
            """);
        m.Field("currency", "currency", "The currency the amount is in: GBP.",
            (t, _) => ((NativeText)t).Part("currency"),
            """
            <let name="x" type="money" value="'GBP 10.00'" />
            <echo>{ $x.currency.name }</echo>
            """);
        m.Method("add", "other: money, rate?: number", "Adds another amount in this amount's currency. For a foreign amount, rate gives units of the receiving currency per unit of the other. "
            + "Omitting rate uses the receiving amount's rates table, then @set_exchange_rate(), then the project's money.exchange_rates setting. "
            + "The incoming amount rounds to the nearest minor unit, with ties away from zero.", "money",
            (t, c) => AddWithRate((NativeText)t, c),
            """
            <let name="x" type="money" value="'GBP 10.00'" />
            <let name="euros" type="money" value="'EUR 5.00'" />
            <echo>{ $x->add($euros, rate: 0.8) }</echo>
            """);
        m.Method("subtract", "other: money, rate?: number", "Takes another amount away, in this amount's currency, converting a foreign amount the same way ->add() does: "
            + "rate, then the rates table, @set_exchange_rate() and money.exchange_rates.", "money",
            (t, c) => AddWithRate((NativeText)t, c, -1),
            """
            <let name="x" type="money" value="'GBP 10.00'" />
            <let name="fee" type="money" value="'GBP 0.50'" />
            <echo>{ $x->subtract($fee) }</echo>
            """);
        m.Method("format", "locale?: string", "The amount written for a locale, or the current one: £10.00 in en, 10,00 £ in fr.",
            "string",
            (t, c) =>
            {
                // An empty locale string falls back to the current one, the same as leaving it
                // out.
                string locale = c.Arg(0) is { } l && Values.ToStr(l).Length > 0
                    ? Translator.Normalise(Values.ToStr(l))
                    : Translator.For(c.Interpreter.Host, c.Module?.Directory ?? c.Interpreter.Host.WorkingDirectory).Locale;
                return Formats.Currency((double)Amount(t), Code(t), locale, Digits(t));
            },
            """
            <let name="x" type="money" value="'GBP 10.00'" />
            <echo>{ $x->format('en') } { $x->format('fr') }</echo>
            """);
        m.Method("split", "parts: number", "The amount shared into this many parts that add up to it exactly: GBP 10.00 in 3 is GBP 3.34, GBP 3.33 and GBP 3.33.",
            "money[]",
            (t, c) =>
            {
                double parts = c.Num(0);
                // Parts is cast to int for Repeat, so it is checked as a whole number in range
                // first.
                if (parts < 1 || parts != Math.Floor(parts) || parts > 10000)
                    throw new KScriptException($"->split() needs a whole number of parts from 1 to 10000, not {Values.ToStr(c.Arg(0))}.", "Argument");
                return Allocate(t, Enumerable.Repeat(1m, (int)parts).ToList());
            },
            """
            <let name="x" type="money" value="'GBP 10.00'" />
            <echo>{ $x->split(3) }</echo>
            """);
        m.Method("allocate", "ratios: list", "The amount shared by these ratios, in parts that add up to it exactly: "
            + "GBP 10.00 by [1, 1, 2] is GBP 2.50, GBP 2.50 and GBP 5.00.", "money[]",
            (t, c) =>
            {
                if (c.Arg(0) is not List<object> list || list.Count == 0)
                    throw new KScriptException($"->allocate() needs a list of ratios, such as [1, 1, 2], not {Values.Describe(c.Arg(0))}.", "Argument");
                // Ratios go through Factor(), so a ratio above 1e15 fails with its Math error.
                var weights = list.Select(r => Values.Unwrap(r) is double d && d >= 0 && double.IsFinite(d) ? Factor(d)
                    : throw new KScriptException($"->allocate() needs ratios that are numbers of 0 or more, not {Values.Describe(r)}.", "Argument")).ToList();
                // Allocate divides by the sum of the ratios, so at least one must be above zero.
                if (weights.Sum() == 0) throw new KScriptException((Wording)"->allocate() needs at least one ratio above 0.", "Argument");
                return Allocate(t, weights);
            },
            """
            <let name="x" type="money" value="'GBP 10.00'" />
            <echo>{ $x->allocate([1, 1, 2]) }</echo>
            """);
    }

    /// <summary>
    /// Accepts a code followed by the amount (GBP 9.50), the amount followed by a code (9.50 GBP), or the ISO
    /// symbol in front (£9.50): the orders people write money in. The symbol reads as its currency's code.
    /// </summary>
    public override (object? Value, string? Problem) Parse(string s)
    {
        string trimmed = s.Trim();
        if (trimmed.Length == 0) return (null, "it is empty");

        string code;
        string amount;
        var negative = false;
        Match m;
        if ((m = SymbolFirst.Match(trimmed)).Success)
        {
            // The sym group only matches the four keys of Symbols, so this lookup always finds
            // one.
            code = Symbols[m.Groups["sym"].Value[0]];
            amount = m.Groups["num"].Value;
            // A sign before the symbol attaches to the number's own sign below, so one written inside as well is a mistake.
            negative = m.Groups["neg"].Success;
            // Both -£9.50 and £-9.50 are accepted, but -£-9.50 is not.
            if (negative && amount.StartsWith('-')) return (null, "it has two minus signs");
        }
        else if ((m = CodeFirst.Match(trimmed)).Success || (m = CodeLast.Match(trimmed)).Success)
        {
            // Codes are matched upper-case, so gbp 9.50 reads as GBP.
            code = m.Groups["code"].Value.ToUpperInvariant();
            amount = m.Groups["num"].Value;
        }
        else
        {
            // A bare "9.50" doesn't say which currency it's in. Include a sign here too, so -9.50 still gets this message.
            if (Plain.IsMatch(trimmed.TrimStart('-')) || Grouped.IsMatch(trimmed.TrimStart('-')))
                return (null, "it needs a currency, as in GBP 9.50, 9.50 GBP or £9.50");
            return (null, "write it as a currency code and an amount, such as GBP 9.50 or 9.50 GBP, or with £, $, € or ¥ in front");
        }

        // By here, at most one minus remains, and it is moved into negative so the pattern checks
        // below see only digits.
        if (amount.StartsWith('-')) { negative = true; amount = amount[1..]; }
        // Commas are only accepted as whole thousands groups: 1,234.50 passes and 1234,50 doesn't.
        if (!Plain.IsMatch(amount) && !Grouped.IsMatch(amount))
            return (null, $"{amount} isn't an amount: the decimal point is . and , only groups thousands, as in 1,234.50");

        var currency = CurrencyType.Find(code);
        if (currency is null) return (null, $"{code} isn't an ISO 4217 currency code");

        // The currency's digits part is stored as a number (double), so it is cast down to int
        // here.
        int digits = (int)(double)currency.Part("digits");
        int dot = amount.IndexOf('.');
        int given = dot < 0 ? 0 : amount.Length - dot - 1;
        // Extra places are an error, never rounded away. GBP 9.505 is rejected.
        if (given > digits)
            return (null, digits > 0 ? $"{code} amounts have at most {digits} decimal place{(digits == 1 ? "" : "s")}" : $"{code} amounts are whole numbers");

        // A decimal has 28-29 significant digits. Reject numbers it would round; then Of() is the only range rule.
        string digitsOnly = amount.Replace(",", string.Empty);
        // The amount must come back unchanged when written at the places given. Anything decimal
        // would round, or can't hold, fails here instead of silently changing. Leading zeros are
        // trimmed on both sides, so 007.50 still matches.
        if (!decimal.TryParse(digitsOnly, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var magnitude)
            || magnitude.ToString("F" + given.ToString(), System.Globalization.CultureInfo.InvariantCulture).TrimStart('0')
                != digitsOnly.TrimStart('0'))
            return (null, "the amount is too large to represent exactly in money arithmetic");
        return (Of(negative ? -magnitude : magnitude, currency), null);
    }

    /// <summary>
    /// Builds a money value: <paramref name="amount"/> with the currency's sign, rounded to its decimal places
    /// (ties away from zero, never to even), so parsing, arithmetic and list totals all agree.
    /// </summary>
    public static NativeText Of(decimal amount, object currency)
    {
        var c = (NativeText)currency;
        // The rates are read before c is swapped for its currency, so a money value passed as the
        // currency keeps its rates table on the result.
        var rates = c.Part("rates");
        if (c.TypeName == "money") c = (NativeText)c.Part("currency");
        int digits = (int)(double)c.Part("digits");
        decimal rounded = Round(amount, digits);
        if (rounded == 0) rounded = 0m;            // folds -0 to 0: an amount has exactly one zero
        string text = c.Text + " " + rounded.ToString("F" + digits, System.Globalization.CultureInfo.InvariantCulture);
        Dictionary<string, object> parts = new() { ["amount"] = rounded, ["currency"] = c };
        if (rates is not null) parts["rates"] = rates;
        return new("money", text, parts);
    }

    private static decimal Round(decimal amount, int digits) =>
        Math.Round(amount, digits, MidpointRounding.AwayFromZero);

    /// <summary>Whether this amount has a rates table: set by a literal rates argument or by <see cref="WithRates"/>.</summary>
    internal static bool HasRates(NativeText money) => money.Part("rates") is not null;

    /// <summary>This amount with a rates table added: every code must be an ISO 4217 code and every rate a positive finite number.</summary>
    internal static NativeText WithRates(NativeText money, object rates)
    {
        var problem = ReadRates(rates, out var table);
        if (problem is not null) throw new KScriptException(problem, "Type");

        var parts = new Dictionary<string, object?>(money.Parts) { ["rates"] = new ReadOnlyDictionary<string, decimal>(table) };
        return new NativeText("money", money.Text, parts);
    }

    /// <summary>Why a map is not a table of money rates, or null when it is: what <c>@set_exchange_rate()</c> checks before registering anything.</summary>
    internal static string? RatesProblem(object? rates) => ReadRates(rates, out _);

    private static string? ReadRates(object? value, out Dictionary<string, decimal> rates)
    {
        rates = new(StringComparer.Ordinal);
        if (Values.Unwrap(value) is not Dictionary<string, object?> map)
            return "Money rates must be a map of currency codes to positive numbers, such as { EUR: 0.8 }.";

        foreach (var (key, raw) in map)
        {
            if (CurrencyType.Find(key) is not { } currency) return $"'{key}' in money rates must be an ISO 4217 currency code.";
            if (!TryRate(raw, out var rate)) return $"The money rate for {currency.Text} must be a positive finite number in decimal range.";
            // Keys are stored under the currency's own code, so two keys naming the same currency
            // count as a duplicate.
            if (!rates.TryAdd(currency.Text, rate)) return $"The money rates map lists {currency.Text} more than once.";
        }

        return null;
    }

    private static bool TryRate(object? value, out decimal rate)
    {
        rate = 0;
        if (Values.Unwrap(value) is not double d || !double.IsFinite(d) || d <= 0) return false;

        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // The shortest round-trip text becomes the decimal, and the rate is only accepted if that
        // decimal reads back as the same double. Values decimal would round, such as ones too
        // small for its 28 places, fail, while 0.8 gives 0.8m.
        if (!decimal.TryParse(d.ToString("R", culture), System.Globalization.NumberStyles.Float, culture, out rate)) return false;
        return double.Parse(rate.ToString(culture), culture) == d;
    }

    internal static decimal RequireRate(object? value) => TryRate(value, out var rate) ? rate : throw new KScriptException((Wording)"An exchange rate must be a positive finite number in decimal range.", "Argument");

    private NativeText AddWithRate(NativeText left, CallContext call, int sign = 1)
    {
        var raw = call.Arg(0, "other");
        if (Coerce(raw) is not NativeText right)
        {
            throw new KScriptException($"{call.Display} needs a money amount for other, but got {Values.Describe(raw)}.", "Type");
        }

        var exchangeRate = call.Has(1, "rate") ? RequireRate(call.Arg(1, "rate")) : (decimal?)null;

        // Every wrapper is a fresh value: subtraction never writes through to the argument.
        return Add(left, sign < 0 ? Of(-Amount(right), right) : right, call.Host, call.Module?.Directory, exchangeRate, call.Display);
    }

    private static NativeText Add(object left, object right, KScriptHost host, string? directory, decimal? exchangeRate = null, string display = "->add()")
    {
        decimal rate = 1m;
        // The rate is units of the left currency per unit of the right, and is only looked up when
        // the codes differ. Within one currency only an explicit rate of 1 is allowed.
        if (Code(right) != Code(left)) rate = exchangeRate ?? IncomingRate((NativeText)left, (NativeText)right, host, directory);
        else if (exchangeRate is { } r && r != 1m)
            throw new KScriptException($"The rate for {display} must be 1 when both amounts are in {Code(left)}.", "Argument");

        // Convert each operand once, then add in exact minor units.
        int digits = Digits(left);
        // Both sides are summed as whole minor units in BigInteger, so the converted operand
        // rounds once and the sum never picks up a second rounding. The result keeps the left
        // amount's currency and rates table.
        return Of(FromMinorUnits(MinorUnits(Amount(left), 1m, digits) + MinorUnits(Amount(right), rate, digits), digits), left);
    }

    private static BigInteger MinorUnits(decimal amount, decimal rate, int digits)
    {
        // This is the exact product amount × rate counted in minor units. For example, EUR 5.00
        // (500, scale 2) at rate 0.8 (8, scale 1) gives 4000 at scale 3, which is 400 minor units
        // or 4.00 at 2 digits.
        var (value, scale) = DecimalParts(amount);
        if (rate != 1m)
        {
            // amount * rate: the unscaled values multiply and the scales add.
            var (rateValue, rateScale) = DecimalParts(rate);
            value *= rateValue;
            scale += rateScale;
        }

        // When the value already has no more places than the currency, scaling up is exact. JPY
        // 5.00 (500, scale 2) with 0 digits takes the other branch and rounds to 5.
        if (scale <= digits) return value * BigInteger.Pow(10, digits - scale);
        var divisor = BigInteger.Pow(10, scale - digits);
        var whole = BigInteger.DivRem(value, divisor, out var remainder);
        // DivRem truncates toward zero and the remainder keeps the dividend's sign, so comparing
        // twice its magnitude with the divisor and then stepping by value.Sign rounds half away
        // from zero, the same as Round(). For example, 12345 at scale 3 to 2 digits gives 1234 rem
        // 5, and 10 ≥ 10, so the result is 1235.
        return 2 * BigInteger.Abs(remainder) >= divisor ? whole + value.Sign : whole;
    }

    private static (BigInteger Value, int Scale) DecimalParts(decimal value)
    {
        Span<int> bits = stackalloc int[4];
        decimal.GetBits(value, bits);
        // A decimal is a 96-bit magnitude in the first three ints. The last int holds the sign in
        // its top bit and the scale (0-28) in bits 16-23.
        var magnitude = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
        return (bits[3] < 0 ? -magnitude : magnitude, (bits[3] >> 16) & 0xff);
    }

    private static decimal FromMinorUnits(BigInteger units, int scale)
    {
        // A decimal can only hold a 96-bit magnitude. A trailing zero digit can be dropped by
        // lowering the scale without changing the value. A nonzero digit, or nothing left to drop,
        // means the sum can't be held exactly, so it throws instead of rounding.
        while (BigInteger.Abs(units).GetBitLength() > 96)
        {
            if (scale == 0) throw SumOutOfRange();
            units = BigInteger.DivRem(units, 10, out var carried);
            if (!carried.IsZero) throw SumOutOfRange();
            scale--;
        }

        return (decimal)units / (decimal)BigInteger.Pow(10, scale);
    }

    private static KScriptException SumOutOfRange() =>
        new("The result of adding these amounts is too large to represent exactly in money arithmetic.", "Math");

    private static decimal IncomingRate(NativeText left, NativeText right, KScriptHost host, string? directory)
    {
        var from = Code(right);
        var to = Code(left);
        // The left amount's own table comes before the registered rates. The table is keyed by the
        // currency being converted from.
        if (left.Part("rates") is IReadOnlyDictionary<string, decimal> localRates && localRates.TryGetValue(from, out var localRate)) return localRate;
        if (MoneyExchangeRates.TryGet(host, directory, from, to, out var rate)) return rate;
        throw new KScriptException($"Can't add {left.Text} and {right.Text}: they are in different currencies. Pass a rate to ->add() or register {from} to {to} with @set_exchange_rate().", "Type");
    }

    public static decimal Amount(object money) => (decimal)((NativeText)money).Part("amount")!;
    public static string Code(object money) => ((NativeText)((NativeText)money).Part("currency")!).Text;
    private static int Digits(object money) => (int)(double)((NativeText)((NativeText)money).Part("currency")!).Part("digits")!;

    /// <summary>The right amount once the currencies match; subtraction, division and comparison all say it this way round.</summary>
    private static object Same(object a, object b, string verb)
    {
        if (Code(a) == Code(b)) return b;
        throw new KScriptException($"Can't {verb} {((NativeText)a).Text} and {((NativeText)b).Text}: they are in different currencies. " +
            $"Convert one to the other's currency first.", "Type");
    }

    private static decimal Factor(double n)
    {
        // Numbers above 1e15 in magnitude are rejected with a Math error before the decimal
        // conversion.
        if (!double.IsFinite(n) || Math.Abs(n) > 1e15)
            throw new KScriptException($"{Values.ToStr(n)} is too large to use with money.", "Math");
        return (decimal)n;
    }

    private static decimal Divisor(decimal d) => d != 0 ? d : throw new KScriptException("Division by zero.", "Math");

    /// <summary>
    /// Whole-unit shares of a money value in proportion to these ratios, adding up to it exactly.
    /// Each share is worked out on its magnitude then given the original's sign, so flooring
    /// can't drag a negative share down a unit while the others stay put.
    /// </summary>
    private static List<object> Allocate(object money, List<decimal> ratios)
    {
        decimal unit = 1m;
        for (int i = 0; i < Digits(money); i++) unit /= 10;
        decimal amount = Amount(money);
        // The amount is counted as a whole number of smallest units. At 2 digits the unit is 0.01,
        // so GBP 10.00 is 1000.
        decimal units = Math.Abs(amount) / unit;
        decimal sum = ratios.Sum();

        var shares = new decimal[ratios.Count];
        var lost = new decimal[ratios.Count];
        for (int i = 0; i < ratios.Count; i++)
        {
            var exact = units * ratios[i] / sum;
            shares[i] = Math.Floor(exact);
            lost[i] = exact - shares[i];
        }
        // Each floor loses less than one unit, so the remainder is a whole number smaller than the
        // number of shares. For example, GBP 10.00 in 3 gives 1000 units, floors of 333, and 1
        // left over for the first share: 3.34, 3.33, 3.33.
        decimal remainder = units - shares.Sum();
        // The leftover units go to the largest remainders, first declared first on a tie.
        foreach (var i in Enumerable.Range(0, ratios.Count).OrderByDescending(i => lost[i]).ThenBy(i => i).Take((int)remainder))
            shares[i]++;

        // The sign goes back on only after the shares are whole, so GBP -10.00 in 3 mirrors the
        // positive case: -3.34, -3.33, -3.33.
        int sign = amount < 0 ? -1 : 1;
        return shares.Select(share => (object)Of(sign * share * unit, money)).ToList();
    }
}

/// <summary>
/// The declaration surface for a native type's list member functions: one signature checker for the whole
/// type, and each function calls back with its decoded items and its own <see cref="CallContext"/>.
/// </summary>
public sealed class NativeListMembers
{
    private readonly KScriptPackage.PackageBuilder p;
    private readonly NativeType type;
    private readonly List<(string Name, string Summary, Func<object, bool> Keep)> filters = [];

    internal NativeListMembers(KScriptPackage.PackageBuilder p, NativeType type)
    {
        this.p = p;
        this.type = type;
    }

    public string Receiver => type.Name + "[]";
    internal IReadOnlyList<(string Name, string Summary, Func<object, bool> Keep)> Filters => filters;

    /// <summary>
    /// A declarative row predicate for ->where(). It receives each list item in turn, including a refined transport value.
    /// </summary>
    public NativeListMembers Filter(string name, string summary, Func<object, bool> keep)
    {
        Conventions.Enforce(Conventions.Name(p.Name, "filter", name));
        if (filters.Any(f => f.Name == name)) throw new ConventionException($"Native type {type.Name} declares list filter '{name}' twice.");
        if (string.IsNullOrWhiteSpace(summary)) throw new ConventionException($"Native type {type.Name} declares list filter '{name}' without a summary.");
        filters.Add((name, summary, keep));
        return this;
    }

    /// <summary>
    /// A method on a list of this type. The handler receives the decoded elements: the host's transport forms
    /// are unwrapped here, so handlers always work with plain values.
    /// </summary>
    public MethodDefinition Method(string name, string parameters, string description, string returns,
        Func<List<object?>, CallContext, object?> handler, string? example = null) =>
        WithItems(name, parameters, description, returns,
            (items, c) => handler(items.Any(item => item is RefinedValue) ? items.Select(Values.Unwrap).ToList() : items, c), example);

    /// <summary>The worker behind <see cref="Method"/>, kept for members that hand their handler the raw items.</summary>
    internal MethodDefinition WithItems(string name, string parameters, string description, string returns,
        Func<List<object?>, CallContext, object?> handler, string? example)
    {
        var member = p.Method(Receiver, name, parameters, description, returns, (t, c) => handler((List<object?>)t, c));
        if (example is not null) p.Examples((Receiver + "->" + name, example));
        return member;
    }

    /// <summary>The filter with this name, matched without regard to case, or null when there is none.</summary>
    internal Func<object, bool>? Find(string name) =>
        filters.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)).Keep;
}

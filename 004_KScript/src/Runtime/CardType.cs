/*
 * Turns a typed payment card number into a card value. Parse drops spaces and hyphens, then checks
 * the digit count and the Luhn check digit. It builds a NativeText whose text is the bare digits,
 * with the last four digits and the brand worked out once and stored as parts, and a masked form
 * for display. The members only read those stored parts or the text back.
 */
using System.Globalization;
using KScript.Metadata;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// A payment card number: `<let name="card" type="card" value="4242 4242 4242 4242" />`. It checks the Luhn digit, and
/// prints it masked so a receipt shows the last four; `.last4` and `.brand` are the parts that are safe to print, and
/// `.reveal()` the whole number. Only use <c>reveal()</c> to hand the card to a payment provider.
/// </summary>
public sealed class CardType : NativeType
{
    public override string Name => "card";
    public override string Description => "A payment card number, checked with the Luhn digit. It prints masked apart from the last four digits.";
    public override string Example => "'4242 4242 4242 4242'";
    public override bool Secret => true;
    public override RawText RawText => RawText.Word;
    public override IReadOnlyList<string> StringMethods => Array.Empty<string>();
    public override IReadOnlyList<string> Completions => Array.Empty<string>();
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.None;
    public override Iteration Iteration => Iteration.None;

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Field("last4", "string", "The last four digits, which are safe to show.",
            (t, _) => ((NativeText)t!).Part("last4"),
            "<let name=\"x\" type=\"card\" value=\"'4242 4242 4242 4242'\" />\n<echo>{ $x.last4 }</echo>");

        m.Field("brand", "string", "visa, mastercard, amex, discover, jcb, diners, unionpay, maestro or unknown, from its first digits.",
            (t, _) => ((NativeText)t!).Part("brand"),
            "<let name=\"x\" type=\"card\" value=\"'4242 4242 4242 4242'\" />\n<echo>{ $x.brand }</echo>");

        // Returns the digits without the spaces or hyphens that were typed, so the example's
        // count() gives 16.
        m.Method("reveal", "", "The whole number. Only use it to pass the card on to a payment provider; never store or log it.", "string",
            (t, _) => ((NativeText)t!).Text,
            "<let name=\"x\" type=\"card\" value=\"'4242 4242 4242 4242'\" />\n<echo>{ $x->reveal()->count() }</echo>");
    }

    public override (object? Value, string? Problem) Parse(string s)
    {
        string digits = new(s.Where(c => c is not (' ' or '-')).ToArray());
        if (digits.Length == 0) return (null, "it is empty");
        if (!digits.All(char.IsAsciiDigit)) return (null, "it can only use digits, spaces and -");
        if (digits.Length is < 12 or > 19) return (null, "it must have 12 to 19 digits");

        // The Luhn digit.
        int sum = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            // Walks from the rightmost digit, doubling every second one and taking off 9 when the
            // double passes 9. For 4242 4242 4242 4242, each 2 stays 2 and each 4 becomes 8, so
            // eight pairs give 80, which ends in 0 and passes.
            int d = digits[digits.Length - 1 - i] - '0';
            if (i % 2 == 1) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
        }
        if (sum % 10 != 0) return (null, "its check digit doesn't match: check it for a typing mistake");

        string last4 = digits[^4..];
        return (new NativeText("card", digits, new()
        {
            ["last4"] = last4,
            ["brand"] = Brand(digits)
        }, show: "•••• " + last4), null);
    }

    /// <summary>The card's issuer, from its first digits.</summary>
    static string Brand(string n)
    {
        // Reads the first few digits as a number; Parse allows no fewer than 12 digits, so a
        // four-digit prefix is in range. Order matters below: discover claims 65 and unionpay
        // claims 62 before the maestro range 56 to 69 is tried.
        int Prefix(int digits) => int.Parse(n.AsSpan(0, digits), CultureInfo.InvariantCulture);
        if (n[0] == '4') return "visa";
        int two = Prefix(2);
        if (two is >= 51 and <= 55 || Prefix(4) is >= 2221 and <= 2720) return "mastercard";
        if (two is 34 or 37) return "amex";
        if (Prefix(4) == 6011 || two == 65 || Prefix(3) is >= 644 and <= 649) return "discover";
        if (Prefix(2) == 35) return "jcb";
        if (two is 36 or 38 or 39 || Prefix(3) is >= 300 and <= 305) return "diners";
        if (Prefix(2) == 62) return "unionpay";
        if (two is 50 or >= 56 and <= 69) return "maestro";
        return "unknown";
    }
}

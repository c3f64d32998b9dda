using System.Globalization;

namespace KScript.Runtime;

// A domain name, like example.com or api.example.co.uk: it reads as plain text and is
// kept lowercased and without a trailing dot. It carries its tld and labels, plus the
// is_subdomain_of() and ascii() methods.
// The value is the name in Unicode: an international label is turned into, and shown
// as, its Unicode characters, like bücher.example, and ascii() gives back the form
// DNS uses, with such labels written as xn--.
public sealed class DomainType : NativeType
{
    public override string Name => "domain";

    public override string Description =>
        "A domain name such as example.com or api.example.co.uk, lowercased, without a trailing dot.";

    public override string Example => "example.com";

    public override RawText RawText => RawText.Word;

    public override string? JsonFormat => "hostname";

    // the text methods, plus split and upper
    public override IReadOnlyList<string> StringMethods =>
        [.. Metadata.NativeTypes.Searchable, "split", "upper"];

    public override IReadOnlyList<string> Completions => ["example.com", "example.org"];

    public override Equality Equality => Equality.ByText;

    public override Ordering Ordering => Ordering.ByText;

    public override Iteration Iteration => Iteration.None;

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Field("tld", "string", "The last part: com, or uk for example.co.uk.",
            (t, _) => ((NativeText)t).Part("tld"),
            "<let name=\"x\" type=\"domain\" value=\"'api.example.co.uk'\" />\n<echo>{ $x.tld }</echo>");

        m.Field("labels", "list", "Its parts: ['api', 'example', 'com'].",
            (t, _) => new List<object?>((List<object?>)((NativeText)t).Part("labels")!),
            "<let name=\"x\" type=\"domain\" value=\"'api.example.co.uk'\" />\n<echo>{ $x.labels }</echo>");

        m.Method("is_subdomain_of", "other: string", "True when it is the other domain or under it: api.example.com is under example.com.", "bool", (t, c) =>
        {
            // The other name is normalised like the value and compared in Unicode form. A name
            // IdnMapping rejects is never a parent, so the answer is false.
            string domain = ((NativeText)t).Text, other = c.Str(0).Trim().TrimEnd('.').ToLowerInvariant();
            try { other = new IdnMapping().GetUnicode(other); }
            catch (ArgumentException) { return false; }
            // The dot in front keeps myexample.com from counting as under example.com.
            return domain == other || domain.EndsWith("." + other, StringComparison.Ordinal);
        }, "<let name=\"x\" type=\"domain\" value=\"'api.example.co.uk'\" />\n<echo>{ $x->is_subdomain_of('example.co.uk') }</echo>");

        m.Method("ascii", "", "The form DNS uses, with international labels as xn--: xn--bcher-kva.example for bücher.example.", "string", (t, c) => ((NativeText)t).Part("ascii"), "<let name=\"x\" type=\"domain\" value=\"'Bücher.example'\" />\n<echo>{ $x } { $x->ascii() }</echo>");
    }

    public override (object? Value, string? Problem) Parse(string s)
    {
        // The trailing dot and case are removed before the IDN conversion, so Example.COM. and
        // example.com give the same value.
        string d = s.Trim().TrimEnd('.').ToLowerInvariant();
        // The domain can contain any Unicode text. DNS needs ASCII labels, so Unicode
        // parts become punycode for the check; the value keeps its Unicode form.
        try { d = new IdnMapping().GetAscii(d); }
        catch (ArgumentException) { return (null, "it isn't a valid domain name"); }
        // The checks run on the ASCII form, so the 253 and 63 limits count punycode characters,
        // not Unicode ones.
        string? problem = Problem(d);
        if (problem != null)
            return (null, problem);

        string ascii = d;
        d = new IdnMapping().GetUnicode(ascii);
        // Problem has required at least two labels, so labels[^1] always exists. tld and labels
        // hold the Unicode form.
        string[] labels = d.Split('.');
        return (new NativeText("domain", d, new Dictionary<string, object?>
        {
            ["tld"] = labels[^1],
            ["labels"] = labels.Cast<object?>().ToList(),
            ["ascii"] = ascii,
        }), null);
    }

    private static string? Problem(string d)
    {
        if (d.Length == 0) return "it is empty";
        if (d.Length > 253) return "it is longer than 253 characters";
        var labels = d.Split('.');
        // Single-label names such as localhost are refused.
        if (labels.Length < 2) return "it needs a dot, as in example.com";
        foreach (string label in labels)
        {
            if (label.Length == 0) return "it has two dots in a row";
            if (label.Length > 63) return $"'{label}' is longer than 63 characters";
            if (label[0] == '-' || label[^1] == '-') return $"'{label}' can't start or end with -";
            char illegal = label.FirstOrDefault(c => !char.IsAsciiLetterOrDigit(c) && c != '-');
            if (illegal != default) return $"'{illegal}' can't be used in a domain";
        }
        if (labels[^1].All(char.IsAsciiDigit))
            return "its last part can't be a number (that is an IP address)";
        return null;
    }
}

/*
 * Makes IP addresses a script value: Parse checks and normalises text, and Of wraps a System.Net
 * IPAddress into a NativeText whose text is the address's standard spelling and whose parts hold
 * the address and its version. Arithmetic, ordering and ranges all treat an address as one
 * unsigned big-endian number. Number turns an address into a BigInteger, the sum or difference is
 * taken there, and FromNumber turns it back at the same family's width, refusing anything outside
 * it. A distance or range never mixes families, and in ordering every IPv4 address sorts before
 * every IPv6 one.
 */
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using KScript.Metadata;

namespace KScript.Runtime;

/// <summary>An IPv4 or IPv6 address.</summary>
public sealed class IpType : NativeType
{
    public override string Name => "ip";
    public override string Description => "An IPv4 or IPv6 address, written the standard way: 192.168.0.1 or 2001:db8::1.";
    public override string Example => "192.168.0.1";
    public override RawText RawText => RawText.Word;
    public override string Article => "an";
    public override string JsonFormat => "ip";
    public override IReadOnlyList<string> Options => new[] { "version" };
    public override IReadOnlyList<string> StringMethods
        => NativeTypes.Searchable.Concat(new[] { "split" }).ToArray();
    public override IReadOnlyList<string> Completions => new[] { "127.0.0.1", "0.0.0.0", "192.168.0.1", "::1" };
    /// <summary>
    /// Of stores ip.ToString() as the text, so '::0001' and '::1' parse to the same text.
    /// </summary>
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.By(CompareAddresses);
    public override Iteration Iteration => Iteration.None;

    // Arithmetic moves a plain IPv4 address along the 32-bit line, an IPv6 one along 128 bits:
    // 10.0.0.10 - 10.0.0.1 is 9, and 10.0.0.1 + 5 is 10.0.0.6.
    protected override void DeclareOperators(NativeOperators o) => o
        .Binary("+", "ip", "number", "ip", "The address this many places after: 10.0.0.1 + 5 is 10.0.0.6.",
            (a, b) => Move(a, Whole((double)b, "ip +")))
        .Binary("-", "ip", "number", "ip", "The address this many places before: 10.0.0.6 - 5 is 10.0.0.1.",
            (a, b) => Move(a, -Whole((double)b, "ip -")))
        .Binary("-", "ip", "ip", "number", "How many places the second address is before the first: 10.0.0.10 - 10.0.0.1 is 9.",
            (a, b) => (double)Distance(b, a))
        .Range("ip", "number", "The addresses from the start up to (not including) the end, a step apart: $first..$last step 2. Without a step, every address. $first..=$last takes in the last one.",
            AddressRange);

    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        // Reads the 4d or 6d part that Of stored, so nothing is parsed again on access.
        m.Field("version", "number", "4 or 6.",
            (t, _) => ((NativeText)t).Part("version"),
            "<let name=\"x\" type=\"ip\" value=\"'192.168.0.12'\" />\n"
            + "<echo>{ $x.version }</echo>");
        // A value already typed cidr is used as it is; any other argument is read as cidr text
        // through CidrType.Read.
        m.Method("in", "block: cidr", "True when the address is in the block, such as '10.0.0.0/8'.", "bool",
            (t, c) => CidrType.Contains(c.Arg(0) is NativeText { TypeName: "cidr" } ready ? ready : CidrType.Read(c.Str(0)), Address(t)),
            "<let name=\"x\" type=\"ip\" value=\"'192.168.0.12'\" />\n"
            + "<echo>{ $x->in('192.168.0.0/16') }</echo>");
        m.Field("is_private", "bool",
            "True for addresses that only work inside a network: 10.x, 172.16-31.x, 192.168.x, fc00::/7, and loopback and link-local ones.",
            (t, _) =>
            {
                var ip = Address(t);
                // The loopback check and the IPv6 link-local, unique-local and site-local checks
                // come first, so 127.x and ::1 are settled before the IPv4-only byte test.
                if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal || ip.IsIPv6SiteLocal) return true;
                // Any other IPv6 address counts as not private here; the byte checks below only
                // make sense for four-byte IPv4 addresses.
                if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
                var a = ip.GetAddressBytes();
                return a[0] == 10 || a[0] == 172 && a[1] is >= 16 and <= 31 || a[0] == 192 && a[1] == 168 || a[0] == 169 && a[1] == 254 || a[0] == 100 && a[1] is >= 64 and <= 127;
            },
            "<let name=\"x\" type=\"ip\" value=\"'192.168.0.12'\" />\n"
            + "<echo>{ $x.is_private }</echo>");
        m.Field("is_loopback", "bool", "True for 127.x.x.x and ::1.",
            (t, _) => IPAddress.IsLoopback(Address(t)),
            "<let name=\"x\" type=\"ip\" value=\"'192.168.0.12'\" />\n"
            + "<echo>{ $x.is_loopback }</echo>");
    }

    public override (object? Value, string? Problem) Parse(string s)
    {
        s = s.Trim();
        if (s.StartsWith('[') && s.EndsWith(']')) s = s[1..^1];                   // [::1], as written in URLs
        // This check comes after the brackets are stripped, so '[]' and input that is only
        // whitespace also report empty.
        if (s.Length == 0) return (null, "it is empty");
        // IPAddress also takes fewer dotted parts ('1.2'); only the full four-part IPv4 form is taken here.
        if (!IPAddress.TryParse(s, out var address)
            || address.AddressFamily == AddressFamily.InterNetwork && s.Count(c => c == '.') != 3)
            return (null, "it isn't an IPv4 address (such as 192.168.0.1) or an IPv6 address (such as 2001:db8::1)");
        // A link-local address may carry the interface it belongs to after the % (fe80::1%eth0);
        // such an address isn't taken.
        if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0)
            return (null, "an IPv6 zone (%...) can't be kept");
        return (Of(address), null);                    // normalised: shortened, mapped forms spelled out
    }

    public override IEnumerable<string> OptionProblems(
        object? value,
        IReadOnlyDictionary<string, object?> options)
    {
        if (value is NativeText address && options.TryGetValue("version", out var wanted)
            && Values.ToStr(wanted) is { } required and not "any"
            && required != ((double)address.Part("version")).ToString(System.Globalization.CultureInfo.InvariantCulture))
            yield return $"must be an IPv{required} address";
    }

    /// <summary>
    /// Builds an ip value straight from a .NET address, without passing through Parse's text check.
    /// </summary>
    public static NativeText Of(IPAddress ip) => new(
        "ip", ip.ToString(),
        new Dictionary<string, object?>
        {
            ["address"] = ip,
            ["version"] = ip.AddressFamily == AddressFamily.InterNetwork ? 4d : 6d,
        });

    /// <summary>The address behind an ip value.</summary>
    public static IPAddress Address(object? ip) => (IPAddress)((NativeText)ip!).Part("address")!;

    /// <summary>The address as a single number, at its own family's width.</summary>
    internal static BigInteger Number(IPAddress ip) => new(ip.GetAddressBytes(), isUnsigned: true, isBigEndian: true);

    /// <summary>An address from its number, at the width of the given family.</summary>
    internal static IPAddress FromNumber(BigInteger n, AddressFamily family)
    {
        // The width is in bytes: 4 for IPv4, and 16 for any other family.
        var width = family == AddressFamily.InterNetwork ? 4 : 16;
        // The shift binds after the multiplication, so the limit is 2^32 for IPv4 and 2^128 for
        // IPv6. A negative result from moving below the first address is refused here too.
        if (n.Sign < 0 || n >= BigInteger.One << width * 8)
            throw new KScriptException($"That goes past the {(width == 4 ? "IPv4" : "IPv6")} addresses: they run from {(width == 4 ? "0.0.0.0 to 255.255.255.255" : ":: to ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff")}.", "Value");
        // ToByteArray gives the fewest bytes, so the number is right-aligned into a zeroed buffer
        // of the full width: 5 becomes the single byte 5, copied to the last slot, which gives
        // 0.0.0.5.
        var bytes = n.ToByteArray(isUnsigned: true, isBigEndian: true);
        var fixedWidth = new byte[width];
        Array.Copy(bytes, 0, fixedWidth, width - bytes.Length, bytes.Length);
        return new IPAddress(fixedWidth);
    }

    // IPv4 addresses come before IPv6 ones; within a family, addresses order by their number.
    internal static int CompareAddresses(object? a, object? b)
    {
        var left = Address(a);
        var right = Address(b);
        // The family is compared first because Number has a different width per family: ::1 is the
        // number 1, which would otherwise sort before 0.0.0.2.
        var byFamily = (left.AddressFamily == AddressFamily.InterNetwork ? 4 : 6)
            .CompareTo(right.AddressFamily == AddressFamily.InterNetwork ? 4 : 6);
        return byFamily != 0 ? byFamily : Number(left).CompareTo(Number(right));
    }

    private static BigInteger Whole(double n, string what)
    {
        if (double.IsNaN(n) || double.IsInfinity(n) || n != Math.Floor(n))
            throw new KScriptException($"An address moves by a whole number, so {what} {Values.ToStr(n)} doesn't work.", "Value");
        return new BigInteger(n);
    }

    private static NativeText Move(object ip, BigInteger by)
    {
        var address = Address(ip);
        return Of(FromNumber(Number(address) + by, address.AddressFamily));
    }

    // The addresses a whole number of places apart: how many it is going up from there.
    private static BigInteger Distance(object from, object to)
    {
        var a = Address(from);
        var b = Address(to);
        if (a.AddressFamily != b.AddressFamily)
            throw new KScriptException($"{to} and {from} aren't both IPv4 or both IPv6, so there is no distance between them.", "Value");
        return Number(b) - Number(a);
    }

    private static IEnumerable<object?> AddressRange(object? start, object? end, object? step, bool inclusive)
    {
        // The range is walked as offsets from start: last is the end's offset, and each yielded
        // address is start moved by the current offset. As an iterator, none of this runs, not
        // even the checks that throw, until the range is first enumerated.
        BigInteger last = Distance(start!, end!);
        // Without a step, the direction follows the ends: 10.0.0.4..10.0.0.1 has last -3 and steps
        // by -1.
        BigInteger by = step is null ? last >= 0 ? 1 : -1 : Whole((double)step, "a step of");
        if (by.IsZero) throw new KScriptException("A range can't have a step of 0.", "Argument");
        for (BigInteger at = 0; by > 0 ? at < last || inclusive && at == last : at > last || inclusive && at == last; at += by)
            yield return Move(start!, at);
    }
}

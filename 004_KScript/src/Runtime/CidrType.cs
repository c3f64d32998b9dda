using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using KScript.Metadata;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// A block of IP addresses: <c>&lt;let name="network" type="cidr" value="10.0.0.0/8" /&gt;</c>. A for loop walks it
/// address by address (capped, because even a /16 is sixty-five thousand), <c>.network</c> and <c>.last</c> are its
/// first and last addresses, and "in" asks whether an address or another block lies inside it.
/// </summary>
public sealed class CidrType : NativeType
{
    /// <summary>The most addresses a for loop walks; a wider block is a mistake, not a list.</summary>
    public const int MaxWalk = 65_536;

    public override string Name => "cidr";
    public override string Description => "A block of IP addresses: an address, / and a prefix length, such as 10.0.0.0/8.";
    public override string Example => "10.0.0.0/8";
    public override RawText RawText => RawText.Word;
    public override IReadOnlyList<string> StringMethods => [.. NativeTypes.Searchable, "split"];
    public override IReadOnlyList<string> Completions => ["10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "0.0.0.0/0"];
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.By((a, b) =>
    {
        int byAddress = IpType.CompareAddresses(IpType.Of(Network(a)), IpType.Of(Network(b)));
        return byAddress != 0 ? byAddress : Prefix(a).CompareTo(Prefix(b));
    });
    public override Iteration Iteration => Iteration.Of("ip", cidr => Walk(cidr));

    protected override void DeclareOperators(NativeOperators o) => o
        .Binary("in", "ip", "cidr", "bool", "True when the address is in the block: 10.1.2.3 in 10.0.0.0/8 is true.",
            (a, b) => Contains((NativeText)b!, IpType.Address(a)))
        .Binary("in", "cidr", "cidr", "bool", "True when the first block lies inside the second: 10.1.0.0/16 in 10.0.0.0/8 is true.",
            (a, b) => Prefix(a) >= Prefix(b) && Contains((NativeText)b!, Network(a)));

    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Method("contains", "address: ip", "True when the address is in the block.", "bool",
            (t, c) =>
            {
                NativeText cidr = (NativeText)t!;
                // The text form is what a hardcoded address is, so an argument that is not already an ip is read as one.
                return Contains(cidr, IpType.Address(c.Arg(0) is NativeText n && n.TypeName == "ip" ? n : ReadIp(c.Str(0))));
            }, "<let name=\"x\" type=\"cidr\" value=\"'10.0.0.0/8'\" />\n<echo>{ $x->contains('10.20.30.40') }</echo>");

        m.Field("network", "ip", "The first address of the block.", (t, _) => IpType.Of(Network(t)),
            "<let name=\"x\" type=\"cidr\" value=\"'10.0.0.0/8'\" />\n<echo>{ $x.network }</echo>");

        m.Field("last", "ip", "The last address of the block: 10.255.255.255 for 10.0.0.0/8.", (t, _) => IpType.Of(Last(t)),
            "<let name=\"x\" type=\"cidr\" value=\"'10.0.0.0/8'\" />\n<echo>{ $x.last }</echo>");

        m.Field("prefix", "number", "The prefix length: 8 for 10.0.0.0/8.", (t, _) => ((NativeText)t!).Part("prefix"),
            "<let name=\"x\" type=\"cidr\" value=\"'10.0.0.0/8'\" />\n<echo>{ $x.prefix }</echo>");

        // This is a double because an IPv6 /0 holds 2^128 addresses, more than an int or long can
        // count.
        m.Field("size", "number", "How many addresses the block holds: 256 for a /24.", (t, _) => Math.Pow(2, Bits(t) - Prefix(t)),
            "<let name=\"x\" type=\"cidr\" value=\"'10.0.0.0/8'\" />\n<echo>{ $x.size }</echo>");
    }

    public override (object? Value, string? Problem) Parse(string s)
    {
        s = s.Trim();
        int slash = s.IndexOf('/');
        if (slash < 0) return (null, "it needs / and a prefix length, as in 10.0.0.0/8");

        var (address, addressError) = new IpType().Parse(s[..slash]);
        if (address is not NativeText text || addressError != null) return (null, $"'{s[..slash]}' isn't an IP address");
        IPAddress ip = IpType.Address(text);

        int bits = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        // NumberStyles.None rejects a sign, spaces and decimals, so "-1" or " 8" fail here and
        // only the upper bound needs checking.
        if (!int.TryParse(s.AsSpan(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int prefix) || prefix > bits)
            return (null, $"the prefix length must be 0 to {bits}");

        // The block's first address: zero the host bits, so 10.5.6.7/8 is the whole of 10.0.0.0/8.
        byte[] bytes = ip.GetAddressBytes();
        for (int i = 0; i < bytes.Length; i++)
        {
            // keep is how many bits of this byte belong to the prefix. For /12, byte 0 keeps 8
            // (mask 0xFF), byte 1 keeps 4 (0xF0) and the rest keep 0. 0xFF << 8 is 0xFF00, which
            // the byte cast turns into 0.
            int keep = Math.Clamp(prefix - i * 8, 0, 8);
            bytes[i] &= (byte)(0xFF << (8 - keep));
        }
        IPAddress network = new(bytes);
        // The prefix is stored as a double, the script's number type, so .prefix reads as a
        // number; Prefix() casts it back through double. bits stays an int.
        return (new NativeText("cidr", network + "/" + prefix,
            new() { ["network"] = network, ["prefix"] = (double)prefix, ["bits"] = bits }), null);
    }

    /// <summary>A CIDR from trusted text.</summary>
    internal static NativeText Read(string text) => Make(new CidrType(), text);

    /// <summary>An IP address from trusted text (the CIDR functions treat their argument as one if it isn't already an ip).</summary>
    static NativeText ReadIp(string text) => Make(new IpType(), text);

    static NativeText Make(NativeType type, string text)
    {
        // A parse failure becomes a thrown KScriptException of kind "Value" that names the type
        // and the parser's reason.
        var (value, error) = type.Parse(text);
        return value as NativeText ?? throw new KScriptException(
            $"'{text}' isn't {type.Info.WithArticle}: {error}.", "Value");
    }

    /// <summary>True when <paramref name="ip"/> is one of the block's addresses.</summary>
    internal static bool Contains(NativeText cidr, IPAddress ip)
    {
        IPAddress network = Network(cidr);
        if (ip.IsIPv4MappedToIPv6 && network.AddressFamily == AddressFamily.InterNetwork) ip = ip.MapToIPv4();
        if (ip.AddressFamily != network.AddressFamily) return false;
        byte[] a = ip.GetAddressBytes(), n = network.GetAddressBytes();
        int prefix = Prefix(cidr);
        for (int i = 0; i < a.Length; i++)
        {
            int keep = Math.Clamp(prefix - i * 8, 0, 8);
            byte mask = (byte)(0xFF << (8 - keep));
            // Parse already zeroed the network's host bits, so its bytes compare directly with the
            // masked address.
            if ((a[i] & mask) != n[i]) return false;
        }
        return true;
    }

    static IPAddress Network(object? cidr) => (IPAddress)((NativeText)cidr!).Part("network")!;

    static int Prefix(object? cidr) => (int)(double)((NativeText)cidr!).Part("prefix")!;

    static int Bits(object? cidr) => (int)((NativeText)cidr!).Part("bits")!;

    /// <summary>The last address of the block: the first with every host bit set.</summary>
    static IPAddress Last(object? cidr)
    {
        IPAddress network = Network(cidr);
        BigInteger span = (BigInteger.One << Bits(cidr) - Prefix(cidr)) - 1;
        return IpType.FromNumber(IpType.Number(network) | span, network.AddressFamily);
    }

    /// <summary>Each address in the block, first to last. Capped so a stray /8 cannot exhaust the host.</summary>
    static IEnumerable<object?> Walk(object? cidr)
    {
        int hostBits = Bits(cidr) - Prefix(cidr);
        // A /16 in IPv4 (16 host bits, 65,536 addresses, MaxWalk) is the widest walk allowed. Walk
        // itself has no yield, so this check runs as soon as the sequence is asked for rather than
        // on the first step.
        if (hostBits > 16) throw new KScriptException(
            $"{cidr} holds {Math.Pow(2, hostBits).ToString("0", CultureInfo.InvariantCulture)} addresses, and a for loop walks a block of at most {MaxWalk}. Use its .network and .last, or loop over a smaller block.",
            "Limit");
        IPAddress network = Network(cidr);
        // 1 << hostBits fits in an int, since hostBits is at most 16 here.
        return WalkFrom(IpType.Number(network), 1 << hostBits, network.AddressFamily);
    }

    static IEnumerable<object?> WalkFrom(BigInteger first, int count, AddressFamily family)
    {
        for (int i = 0; i < count; i++) yield return IpType.Of(IpType.FromNumber(first + i, family));
    }
}

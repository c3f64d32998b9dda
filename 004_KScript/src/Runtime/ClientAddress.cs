using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace KScript.Runtime;

/// <summary>The client's address as a program sees it: the peer's own address, unless a proxy secret is configured and the
/// peer presented it — then what a proxy reports it received from. The header only counts when the secret was presented:
/// with no secret configured there is no proof that the header came from a proxy rather than a client.</summary>
public static class ClientAddress
{
    /// <summary>The group an address belongs to: an IPv4 address (or an IPv4-mapped one) as itself, an IPv6 address as its
    /// /64 prefix; text that is not an address comes back unchanged.</summary>
    public static string? Group(string? ip)
    {
        // The zone index after % is dropped before parsing, so fe80::1%eth0 parses as fe80::1.
        if (string.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip.Split('%')[0], out var address)) return ip;

        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetworkV6) return address.ToString();

        var bytes = address.GetAddressBytes();
        var groups = new string[4];
        // The first four 16-bit groups are the top 64 bits, written in hex without leading zeros.
        // For example, 2001:0db8:0000:0001:… gives 2001:db8:0:1::/64.
        for (var i = 0; i < 4; i++)
            groups[i] = (bytes[i * 2] << 8 | bytes[i * 2 + 1]).ToString("x", CultureInfo.InvariantCulture);

        return string.Join(':', groups) + "::/64";
    }

    /// <summary>The rule itself, given the peer, a way to read a request's headers and the configured secret.</summary>
    public static string Of(string? peer, Func<string, string?> header, string? proofHeader, string? secret)
    {
        // Hashing both sides gives FixedTimeEquals equal-length inputs, so the comparison time
        // does not depend on where the values differ.
        if (!string.IsNullOrEmpty(secret) && proofHeader != null && header(proofHeader) is { } proof
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(proof)),
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret))))
            // The last entry wins: a client could write its own entries in front and leave the proxy's address in the middle.
            if (header("X-Forwarded-For") is { } forwarded
                && forwarded.Split(',').Select(p => p.Trim()).LastOrDefault(p => p.Length > 0) is { } client
                && IPAddress.TryParse(client, out _))
                return client;

        // When no peer is known, the loopback address is reported.
        return peer ?? "127.0.0.1";
    }
}

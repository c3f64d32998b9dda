using System.Net;
using System.Net.Sockets;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// The outbound-request policy of a site (http.outbound.allow in kscript.json): while it is <see cref="Current"/>,
/// a script's HTTP requests may reach public addresses and the hosts the allow list names, but no loopback,
/// private, link-local or unspecified address of any other host. NetPackage checks it before a request and again
/// on each connection, against the addresses the socket dials.
/// </summary>
public sealed class OutboundPolicy
{
    private static readonly AsyncLocal<OutboundPolicy?> current = new();

    public OutboundPolicy() : this(Array.Empty<string>()) { }

    /// <param name="allow">Hosts ("*.example.com" for a domain's) or origins that may be reached whatever their addresses.</param>
    public OutboundPolicy(IEnumerable<string> allow) => Allow = allow.ToList();

    public IReadOnlyList<string> Allow { get; }

    /// <summary>The policy of the request being served, or null outside one (then nothing is checked).</summary>
    public static OutboundPolicy? Current { get => current.Value; set => current.Value = value; }

    /// <summary>The addresses of a host; an IP literal is its own address.</summary>
    public static IPAddress[] Resolve(string host, CancellationToken cancellation) =>
        IPAddress.TryParse(host.Trim('[', ']'), out IPAddress? literal)
            ? [literal]
            : Dns.GetHostAddressesAsync(host, cancellation).GetAwaiter().GetResult();

    /// <summary>Throws the script's error when the host isn't allowed and one of its addresses is internal.</summary>
    public void Check(string host, IPAddress[] addresses)
    {
        host = host.Trim('[', ']');
        if (Allow.Any(entry => Allows(entry, host))) return;
        if (addresses.FirstOrDefault(Internal) is { } blocked)
            throw new KScriptException((Wording)$"Requests to {host} ({blocked}) are blocked: it is an internal address. Add the host to http.outbound.allow in kscript.json to allow it.", "Permission");
    }

    // An entry is a host ("api.example.com", "*.example.com") or an origin ("https://api.example.com").
    private static bool Allows(string entry, string host)
    {
        if (Uri.TryCreate(entry, UriKind.Absolute, out Uri? origin) && origin.Host.Length > 0) entry = origin.IdnHost;
        return entry.StartsWith("*.", StringComparison.Ordinal)
            ? host.EndsWith(entry[1..], StringComparison.OrdinalIgnoreCase)
            : string.Equals(entry, host, StringComparison.OrdinalIgnoreCase);
    }

    private static bool Internal(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
        byte[] b = address.GetAddressBytes();
        return b[0] == 10 || b[0] == 0 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && b[1] >= 64 && b[1] < 128);
    }
}

using System.Net;
using System.Net.Sockets;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// Which addresses a script served to the web may fetch from (http.outbound.allow). A request made while
/// a site serves may not reach this machine or the private network behind it, unless the host is allowed.
/// </summary>
public sealed class OutboundPolicy
{
    private static readonly AsyncLocal<OutboundPolicy?> current = new();
    private readonly HashSet<string> allow;

    public OutboundPolicy(IEnumerable<string>? allow = null) =>
        this.allow = new HashSet<string>((allow ?? []).Select(a => a.Trim()).Where(a => a.Length > 0), StringComparer.OrdinalIgnoreCase);

    /// <summary>The policy of the request being served on this flow, or null outside one.</summary>
    public static OutboundPolicy? Current { get => current.Value; set => current.Value = value; }

    /// <summary>The addresses a host name stands for; an IP literal is itself.</summary>
    public static IPAddress[] Resolve(string host, CancellationToken cancellation) =>
        IPAddress.TryParse(host.Trim('[', ']'), out var literal) ? [literal] : Dns.GetHostAddressesAsync(host, cancellation).GetAwaiter().GetResult();

    /// <summary>Refuse a host whose addresses are local or private, unless the host (or "*") is allowed.</summary>
    public void Check(string host, IEnumerable<IPAddress> addresses)
    {
        if (allow.Contains("*") || allow.Contains(host.Trim('[', ']'))) return;
        foreach (var address in addresses)
            if (IsInternal(address) && !allow.Contains(address.ToString()))
                throw new KScriptException((Wording)$"{host} is on this machine or a private network, so a served page can't fetch from it. Add it to http.outbound.allow to let it.", "Network");
    }

    private static bool IsInternal(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
        var b = address.GetAddressBytes();
        return b[0] == 10 || b[0] == 0 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
    }
}

using System.Net;
using System.Net.Sockets;

namespace ValraVan.Bridge.Sql;

/// <summary>
/// SSRF guard for outbound SQL connections. Resolves the host string,
/// classifies every returned address against operator CIDR policy + the
/// built-in blocked set (loopback, unspecified, link-local, cloud-metadata),
/// and returns the verdict.
/// </summary>
public sealed class BridgeSsrfGuard
{
    private readonly BridgeSsrfOptions _opts;
    private readonly IReadOnlyList<(IPAddress Net, int Bits)> _deniedCidrs;

    public BridgeSsrfGuard(BridgeSsrfOptions opts)
    {
        _opts = opts ?? new BridgeSsrfOptions();
        // Entries that do not parse as address/prefix are dropped without error.
        _deniedCidrs = _opts.DeniedCidrs
            .Select(TryParseCidr)
            .Where(c => c.HasValue)
            .Select(c => c!.Value)
            .ToList();
    }

    /// <summary>Verdict returned by every classify call.</summary>
    public readonly record struct SsrfVerdict(bool Allowed, string? Reason);

    /// <summary>
    /// Pre-flight check on a connect host string. Runs <see cref="Dns.GetHostAddressesAsync(string, CancellationToken)"/>
    /// with a caller-supplied cancellation token. If the host literally appears in
    /// <see cref="BridgeSsrfOptions.AllowedHosts"/>, returns Allow without
    /// resolving. Literal IPs are classified directly.
    /// </summary>
    public async Task<SsrfVerdict> ValidateHostAsync(string host, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host)) return new SsrfVerdict(false, "empty host");
        host = host.Trim();

        // An allowlisted name skips every later check, including loopback and metadata
        // classification.
        if (_opts.AllowedHosts.Any(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase)))
            return new SsrfVerdict(true, null);

        // Loopback short-circuits before DNS — name resolution can be
        // slow / fragile and operators have a single knob for it.
        if (IsLoopbackName(host))
            return _opts.AllowLoopback
                ? new SsrfVerdict(true, null)
                : new SsrfVerdict(false, "loopback host blocked");

        if (IPAddress.TryParse(host, out var literal))
            return Classify(literal);

        IPAddress[] addrs;
        try
        {
            // Any resolver failure, including cancellation through ct, becomes a deny verdict.
            addrs = await Dns.GetHostAddressesAsync(host, ct);
        }
        catch (Exception)
        {
            // A host that cannot be resolved is denied.
            return new SsrfVerdict(false, $"host '{host}' did not resolve");
        }

        if (addrs.Length == 0) return new SsrfVerdict(false, $"host '{host}' has no addresses");

        // Reject the host if *any* resolved address is in the deny set.
        // This catches DNS-rebind patterns where a host maps to both
        // public + private space.
        foreach (var a in addrs)
        {
            var verdict = Classify(a);
            // The first blocked address decides the verdict, so the host is allowed only if every
            // address passes.
            if (!verdict.Allowed) return verdict;
        }

        return new SsrfVerdict(true, null);
    }

    /// <summary>
    /// Classify a single <see cref="IPAddress"/>. Used pre-connect against
    /// every address the resolver returned.
    /// </summary>
    public SsrfVerdict Classify(IPAddress ip)
    {
        // Unwrap IPv4-mapped IPv6 (::ffff:a.b.c.d) so the IPv4 loopback, metadata, link-local and
        // CIDR checks apply to it.
        var v6 = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

        if (IPAddress.IsLoopback(v6))
        {
            return _opts.AllowLoopback
                ? new SsrfVerdict(true, null)
                : new SsrfVerdict(false, "loopback blocked");
        }

        if (v6.Equals(IPAddress.Any) || v6.Equals(IPAddress.IPv6Any))
            return new SsrfVerdict(false, "unspecified address blocked");

        if (IsCloudMetadata(v6))
            return new SsrfVerdict(false, $"cloud-metadata endpoint blocked ({v6})");

        // Link-local shares the AllowLoopback switch, with no separate option.
        if (IsLinkLocal(v6))
        {
            return _opts.AllowLoopback
                ? new SsrfVerdict(true, null)
                : new SsrfVerdict(false,
                    $"link-local blocked ({v6}) — enable allow-loopback to permit local hosts");
        }

        foreach (var (netIp, bits) in _deniedCidrs)
            if (InCidr(v6, netIp, bits))
                return new SsrfVerdict(false, $"denied by operator CIDR policy");

        return new SsrfVerdict(true, null);
    }

    private static bool IsLoopbackName(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || host.Equals("ip6-localhost", StringComparison.OrdinalIgnoreCase);

    /// <summary>169.254.169.254 and adjacent metadata IPs — never legitimate.</summary>
    private static bool IsCloudMetadata(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        // 169.254.169.254 (AWS/GCP), 169.254.170.2 (ECS task metadata)
        return b[0] == 169 && b[1] == 254 && (b[2] == 169 && b[3] == 254 || b[2] == 170 && b[3] == 2);
    }

    /// <summary>169.254.0.0/16 (RFC 3927) and fe80::/10 link-local.</summary>
    private static bool IsLinkLocal(IPAddress ip)
    {
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            return b[0] == 169 && b[1] == 254;
        }

        return ip.IsIPv6LinkLocal;
    }

    private static (IPAddress Net, int Bits)? TryParseCidr(string cidr)
    {
        var parts = cidr.Split('/', 2);
        if (parts.Length != 2) return null;
        if (!IPAddress.TryParse(parts[0], out var ip)) return null;
        if (!int.TryParse(parts[1], out var bits)) return null;
        // The prefix must be 0–32 for IPv4 or 0–128 for IPv6, and 0 matches every address of that
        // family.
        if (bits < 0 || bits > ip.GetAddressBytes().Length * 8) return null;
        return (ip, bits);
    }

    private static bool InCidr(IPAddress ip, IPAddress net, int bits)
    {
        // An IPv4 range never matches an IPv6 address, which is why mapped addresses are unwrapped
        // first.
        if (ip.AddressFamily != net.AddressFamily) return false;
        var ipBytes = ip.GetAddressBytes();
        var netBytes = net.GetAddressBytes();
        if (ipBytes.Length != netBytes.Length) return false;

        var fullBytes = bits / 8;
        var extraBits = bits % 8;

        for (var i = 0; i < fullBytes; i++)
            if (ipBytes[i] != netBytes[i]) return false;

        // The prefix ends on a byte boundary, so /16 compares exactly two bytes.
        if (extraBits == 0) return true;

        // Shift binds looser than subtraction. For /20, fullBytes is 2, extraBits is 4 and the
        // mask is 0xF0, so only the top four bits of the third byte are compared.
        var mask = (byte)(0xFF << 8 - extraBits);
        return (ipBytes[fullBytes] & mask) == (netBytes[fullBytes] & mask);
    }
}

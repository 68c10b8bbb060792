using System.Net;
using System.Net.Sockets;

namespace ValraVan.Api.A2A;

/// <summary>
/// SSRF hardening for caller-supplied outbound URLs.
/// <para>
/// <b>Why this exists.</b> The A2A gateway POSTs a JSON-RPC body and a bearer token
/// to <c>endpoint</c>, which the caller supplies at <c>POST /api/a2a/connections</c>.
/// Without a destination check, one admin-scoped call would turn this skill gateway
/// into an oracle and an injector for anything on the host's loopback.
/// </para>
/// <para>
/// <b>Why a literal-IP check at registration is insufficient.</b> A hostname passes
/// any check made on the spelled-out string; DNS then resolves to
/// <c>127.0.0.1</c> / <c>169.254.169.254</c>. Worse, a TOCTOU pair of DNS answers
/// (public at validation time, internal at connect time) defeats a one-shot
/// resolution. So the destination is enforced <i>per connection</i>, at the
/// socket layer, against the address that is actually dialled — see
/// <see cref="CreateConnectFilteredHandler"/>. An IP rejected at registration can
/// never become reachable by changing what DNS answers later.
/// </para>
/// </summary>
public static class A2AEgressGuard
{
    /// <summary>
    /// True when <paramref name="ip"/> is one an A2A egress call must never reach:
    /// loopback, RFC 1918 private (10/8, 172.16/12, 192.168/16), link-local
    /// (169.254/16, which carries the cloud instance-metadata service), the
    /// unspecified address, carrier-grade NAT (100.64/10), the IPv4 broadcast
    /// address, and IPv6 equivalents (::1, fc00::/7, fe80::/10, fec0::/10, ::).
    /// IPv4-mapped IPv6 is unwrapped first so ::ffff:127.0.0.1 is caught.
    /// </summary>
    public static bool IsDeniedIp(IPAddress ip)
    {
        // Unwrapping first lets every IPv4 range below also catch its ::ffff: form, e.g.
        // ::ffff:10.0.0.1.
        var v = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

        if (IPAddress.IsLoopback(v)) return true;
        if (v.Equals(IPAddress.Any) || v.Equals(IPAddress.IPv6Any)) return true;

        if (v.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (v.IsIPv6LinkLocal) return true;   // fe80::/10
            if (v.IsIPv6SiteLocal) return true;   // deprecated fec0::/10
            var b6 = v.GetAddressBytes();
            // Masking the low bit of the first byte matches both 0xFC and 0xFD, which together
            // make fc00::/7.
            return (b6[0] & 0xFE) == 0xFC;        // fc00::/7 unique-local
        }

        var b = v.GetAddressBytes();
        if (b[0] == 10) return true;                                      // 10/8
        // Second octet 16..31 spans the 16 blocks of 172.16/12.
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;         // 172.16/12
        if (b[0] == 192 && b[1] == 168) return true;                      // 192.168/16
        if (b[0] == 169 && b[1] == 254) return true;                      // 169.254/16 (incl. IMDS)
        // 100.64/10 covers second octets 64..127 (64 blocks).
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true;        // 100.64/10 CGN
        if (b[0] == 127) return true;                                     // 127/8 (defensive)
        return b[0] == 255 && b[1] == 255 && b[2] == 255 && b[3] == 255;  // 255.255.255.255
    }

    /// <summary>
    /// Registration-time pre-check: resolves <paramref name="host"/> (an IP literal
    /// parses directly) and rejects it when <i>any</i> resulting address is
    /// internal. Builds no HTTP request. Defence in depth only — the authoritative
    /// check is the connect-time filter, because DNS can change between now and the
    /// connect.
    /// </summary>
    public static async Task<(bool Ok, string? Error)> ValidateEndpointHostAsync(
        string host, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host))
            return (false, "empty host");

        host = host.Trim();

        // "localhost" is not an IP literal but always means loopback; name it.
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("ip6-localhost", StringComparison.OrdinalIgnoreCase))
            return (false, "endpoint must not target internal addresses");

        if (IPAddress.TryParse(host, out var literal))
            return IsDeniedIp(literal)
                ? (false, "endpoint must not target internal addresses")
                : (true, null);

        IPAddress[] addresses;
        try
        {
            addresses = await Dns.GetHostAddressesAsync(host, ct);
        }
        catch (SocketException)
        {
            // Only SocketException maps to an error result; cancellation and other failures
            // propagate to the caller.
            return (false, $"endpoint host '{host}' did not resolve");
        }

        if (addresses.Length == 0)
            return (false, $"endpoint host '{host}' did not resolve");

        // Any single internal answer rejects the whole host here, stricter than the connect
        // filter, which just drops such addresses.
        return addresses.Any(IsDeniedIp)
            ? (false, "endpoint must not target internal addresses")
            : (true, null);
    }

    /// <summary>
    /// Handler whose connection establishment filters on the <i>resolved address at
    /// connect time</i>. It runs for every connection the client opens, so a redirect
    /// to an internal host and a hostname re-resolved between registration and
    /// delivery are subject to the same rule. Internal addresses are dropped and the
    /// remaining ones are dialled; the call fails only when <i>no</i> permitted
    /// address accepts the connection, so one internal A record cannot mask a
    /// reachable public one.
    /// </summary>
    public static SocketsHttpHandler CreateConnectFilteredHandler() => new()
    {
        ConnectCallback = async (context, ct) =>
        {
            var host = context.DnsEndPoint.Host;

            IPAddress[] addresses;
            // An IP literal skips DNS so it is still tested against the deny list before dialling.
            if (IPAddress.TryParse(host, out var literal))
            {
                addresses = [literal];
            }
            else
            {
                addresses = await Dns.GetHostAddressesAsync(host, ct);
            }

            // If a name resolves to no addresses at all, this array is empty and the request fails
            // with the same blocked message.
            var permitted = addresses.Where(a => !IsDeniedIp(a)).ToArray();
            if (permitted.Length == 0)
                throw new HttpRequestException(
                    $"A2A egress blocked: '{host}' resolves only to internal addresses");

            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                // Dialling only the filtered array means the socket can never reach an address the
                // resolver returned that IsDeniedIp rejects.
                await socket.ConnectAsync(permitted, context.DnsEndPoint.Port, ct);
                // ownsSocket hands socket lifetime to the stream; the catch below disposes it only
                // when the stream was never created.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        },
    };
}

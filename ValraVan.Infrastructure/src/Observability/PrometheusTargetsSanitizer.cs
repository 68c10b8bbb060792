/*
 * Replaces http or https URLs with a port whose host is an IPv4 address, a hex-and-colon address
 * or localhost with a fixed redacted URL.
 */
using System.Text.RegularExpressions;

namespace ValraVan.Infrastructure.Observability;

internal static partial class PrometheusTargetsSanitizer
{
    public static string SanitizeTargetsResponse(string content)
        => IpPortPattern().Replace(content, "http://[redacted]");

    [GeneratedRegex(@"https?://[\d\.]+:\d+|https?://\[?[0-9a-fA-F:]+\]?:\d+|https?://localhost:\d+")]
    private static partial Regex IpPortPattern();
}

using System.Security.Cryptography;
using System.Text;

namespace ValraVan.Api.Controllers;

public partial class WebhookController
{
    /// <summary>
    /// True when <paramref name="providedHex"/> is the hex HMAC-SHA256 of <paramref name="body"/>
    /// under <paramref name="secret"/>; compared in constant time.
    /// </summary>
    private static bool VerifySignature(string body, string providedHex, string secret)
    {
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body));
        Span<byte> provided = stackalloc byte[expected.Length];
        return TryParseHex(providedHex.Trim(), provided)
            && CryptographicOperations.FixedTimeEquals(expected, provided);
    }
}

/// <summary>Body of a generic inbound webhook event.</summary>
public sealed record WebhookPayload
{
    public string? EventId { get; init; }
    public string? EventType { get; init; }
    public string? Source { get; init; }
    public string? Data { get; init; }
    public string? CorrelationId { get; init; }
}

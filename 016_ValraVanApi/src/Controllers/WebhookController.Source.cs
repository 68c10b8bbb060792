using System.Net;
using System.Security.Cryptography;
using System.Text;
using Dispatch;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ValraVan.Application.Abstractions.Webhooks;
using ValraVan.Webhook.Contracts;

namespace ValraVan.Api.Controllers;

public partial class WebhookController
{
    /// <summary>
    /// Receive a provider's delivery for one registered webhook source (the address
    /// <c>WebhookAddress</c> gives it under <c>Webhooks:PublicBaseUrl</c>). The delivery is checked
    /// against the source's registration (its allowed address ranges, then its HMAC signature or
    /// API key) and published as a <see cref="WebhookEvent"/>; the routing pass hands it to the
    /// webhook handler of the source's plugin.
    /// </summary>
    /// <response code="202">Accepted for routing</response>
    /// <response code="401">Signature or key did not match</response>
    /// <response code="403">Sender outside the source's allowed ranges</response>
    /// <response code="404">No active source with this id</response>
    [HttpPost("{sourceId}")]
    [AllowAnonymous]
    public async Task<IActionResult> ReceiveFromSource(
        string sourceId,
        [FromServices] IWebhookRegistrationStore registrations,
        [FromServices] IPublisher publisher,
        CancellationToken ct)
    {
        var registration = await registrations.GetBySourceIdAsync(sourceId, ct);
        if (registration is not { IsActive: true })
            return NotFound();

        var sender = HttpContext.Connection.RemoteIpAddress;
        if (sender is { IsIPv4MappedToIPv6: true }) sender = sender.MapToIPv4();
        if (registration.AllowedIpRanges is { Length: > 0 } ranges
            && !ranges.Any(r => sender is not null && IPNetwork.TryParse(r, out var net) && net.Contains(sender)))
            return StatusCode(StatusCodes.Status403Forbidden);

        using var buffer = new MemoryStream();
        await Request.Body.CopyToAsync(buffer, ct);
        var body = buffer.ToArray();
        if (!IsAuthentic(registration, body))
        {
            _logger.LogWarning("Webhook source {SourceId}: rejected delivery from {Ip} (signature mismatch)", sourceId, sender);
            return Unauthorized();
        }

        await publisher.PublishAsync(new WebhookEvent
        {
            WebhookId = Header(registration.DeliveryIdHeader) ?? Guid.NewGuid().ToString(),
            SourceId = registration.SourceId,
            PluginKey = registration.PluginKey,
            TenantId = registration.TenantId,
            // GitHub names its event only in this header; other senders name it in the body.
            EventType = Header("X-GitHub-Event"),
            RawPayload = body,
            ReceivedAt = DateTime.UtcNow,
        }, ct);
        return Accepted();
    }

    /// <summary>
    /// An API-key source (its key in <c>ApiKey</c>) must send that key in its key header; any other
    /// must sign the body with HMAC-SHA256 under its secret, hex in its signature header (a
    /// <c>sha256=</c> prefix is allowed). A source with neither a key nor a secret is refused.
    /// </summary>
    private bool IsAuthentic(WebhookRegistration registration, byte[] body)
    {
        if (!string.IsNullOrEmpty(registration.ApiKey))
            return Header(registration.ApiKeyHeader) is { } key
                && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(registration.ApiKey));

        if (string.IsNullOrEmpty(registration.Secret)
            || !string.Equals(registration.Algorithm, "hmac-sha256", StringComparison.OrdinalIgnoreCase)
            || Header(registration.SignatureHeader) is not { } signature)
            return false;

        var hex = signature.Trim();
        if (hex.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase)) hex = hex["sha256=".Length..];
        return VerifySignature(body, hex, registration.Secret);
    }

    private string? Header(string? name) =>
        !string.IsNullOrEmpty(name) && Request.Headers[name].FirstOrDefault() is { Length: > 0 } value ? value : null;
}

/*
 * Accepts signed webhook callbacks without user authentication, rate-limited under the "webhook"
 * policy. Receive runs in a fixed order: refuse all requests when no shared secret is set, read
 * the raw body, check the signature header against it, parse the JSON, require an event ID, and
 * then add the message to the inbox. The shared secret is read once from configuration at
 * construction.
 */
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ValraVan.Storage.Abstractions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValraVan.Api.Controllers;

/// <summary>
/// Webhook receiver for external system callbacks.
/// Implements HMAC-SHA256 signature verification and idempotency.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("webhook")]
public partial class WebhookController : ControllerBase
{
    private readonly IInbox _inbox;
    private readonly ILogger<WebhookController> _logger;
    private readonly string? _sharedSecret;

    public WebhookController(
        IInbox inbox,
        IConfiguration configuration,
        ILogger<WebhookController> logger)
    {
        _inbox = inbox;
        _logger = logger;
        _sharedSecret = configuration["Webhook:SharedSecret"];
    }

    /// <summary>
    /// Receive webhook event with HMAC-SHA256 signature verification and idempotency.
    /// </summary>
    /// <remarks>
    /// Required headers:
    /// - X-Webhook-Signature: HMAC-SHA256 hex signature of the request body
    /// 
    /// Required field:
    /// - eventId: Unique event identifier (for idempotency)
    /// </remarks>
    /// <response code="200">Event accepted</response>
    /// <response code="400">Invalid webhook payload</response>
    /// <response code="401">Signature validation failed</response>
    /// <response code="409">Duplicate event</response>
    /// <response code="503">Service unavailable</response>
    [HttpPost]
    [AllowAnonymous]
    public async Task<IActionResult> Receive(CancellationToken ct)
    {
        // A missing or empty secret disables the endpoint with 503 rather than accepting unsigned
        // traffic.
        if (string.IsNullOrEmpty(_sharedSecret))
        {
            _logger.LogError("WebhookController: Webhook:SharedSecret is not configured — refusing all inbound traffic.");
            return Problem(statusCode: 503, title: "Webhook receiver disabled");
        }

        // Enable buffering and read body
        Request.EnableBuffering();
        string rawBody;
        // leaveOpen keeps the request stream open after the reader is disposed. Buffering plus the
        // reset to position 0 lets later readers see the body again.
        using (var reader = new System.IO.StreamReader(Request.Body, Encoding.UTF8, leaveOpen: true))
        {
            rawBody = await reader.ReadToEndAsync(ct);
            Request.Body.Position = 0;
        }

        // HMAC-SHA256 verify the X-Webhook-Signature header over the raw body.
        var providedSig = Request.Headers["X-Webhook-Signature"].FirstOrDefault();
        // The signature is checked over the exact raw text before any parsing, so an absent header
        // or a mismatch returns 401 and the body is never deserialized.
        if (string.IsNullOrEmpty(providedSig) || !VerifySignature(rawBody, providedSig, _sharedSecret))
        {
            _logger.LogWarning("WebhookController: rejected request from {Ip} (signature mismatch)", HttpContext.Connection.RemoteIpAddress);
            return Unauthorized();
        }

        WebhookPayload? payload;
        try
        {
            // Malformed JSON becomes 400, while a literal null body deserializes to null and is
            // caught by the next check.
            payload = JsonSerializer.Deserialize<WebhookPayload>(rawBody, SafeJson.SafeSerializerOptions);
        }
        catch (JsonException)
        {
            return Problem(statusCode: 400, title: "Invalid JSON");
        }

        if (payload is null || string.IsNullOrWhiteSpace(payload.EventId))
            return Problem(statusCode: 400, title: "Missing event ID", detail: "eventId is required.");

        // The eventId becomes the inbox message ID. Missing type and source default to "webhook",
        // and missing data defaults to an empty string.
        var message = new InboxMessage
        {
            Id = payload.EventId,
            MessageType = payload.EventType ?? "webhook",
            Source = payload.Source ?? "webhook",
            MessageData = payload.Data ?? string.Empty,
            CorrelationId = payload.CorrelationId
        };

        var added = await _inbox.AddAsync(message, ct);
        // A false return means the inbox did not add the message, and the request is answered with
        // 409.
        if (!added)
        {
            _logger.LogDebug("Duplicate webhook event {EventId} ignored", payload.EventId);
            return Conflict(new { Success = false, Message = "duplicate" });
        }

        _logger.LogInformation(
            "Webhook event {EventId} of type {EventType} accepted", payload.EventId, payload.EventType);

        return Ok(new { Success = true, message.Id });
    }

    /// <summary>
    /// Fills bytes two hex characters at a time; for example, "0aff" into a 2-byte span yields 0x0A
    /// and 0xFF, and a 32-byte span needs exactly 64 characters. A length mismatch or an
    /// unparseable pair returns false, possibly after earlier bytes were written.
    /// </summary>
    private static bool TryParseHex(string hex, Span<byte> bytes)
    {
        if (hex.Length != bytes.Length * 2) return false;
        for (int i = 0; i < bytes.Length; i++)
        {
            if (!byte.TryParse(hex.AsSpan(i * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var b))
                return false;
            bytes[i] = b;
        }
        return true;
    }
}

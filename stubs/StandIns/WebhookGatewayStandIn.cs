// Stand-in for the webhook gateway that 017 WebhookHubSignalRConsumer connects to: providers post
// their deliveries to it, and it hands the good ones on to the connected host. Not the real gateway:
// it keeps in memory the registrations the host pushed and the deliveries not yet acknowledged.
// Under /webhooks:
// - POST /api/webhooks/registrations [WebhookRegistration…] — the host's whole catalog; it replaces
//   what was kept.
// - POST /{sourceId} — a provider's delivery, checked against the source's registration: an active
//   one (else 404), a sender inside its allowed ranges (else 403), then its API key in its key header
//   or, without a key, the HMAC-SHA256 of the body under its secret, hex in its signature header
//   (`sha256=` allowed; else 401). The delivery id is its delivery id header's value, the event type
//   the X-GitHub-Event header's. Accepted (202) deliveries go to the hub.
// - /hub — the SignalR hub. The access token must be this app's Gateway:Hub:Token (else 401). Pushes
//   WebhookEvent(deliveryId, {webhookId,sourceId,pluginKey,tenantId,eventType,rawPayload,receivedAt})
//   and takes Ack(deliveryId); what is not acked is pushed again when a host (re)connects.
// Settings: the stand-ins get --Gateway:Hub:Token=<token>; the host Webhooks:PublicBaseUrl=
// http://127.0.0.1:{port}/webhooks, Gateway:SignalRHub:Url=http://127.0.0.1:{port}/webhooks/hub and
// Gateway:Hub:Token=<token>.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.SignalR;

namespace ValraVan.StandIns;

public static class WebhookGatewayStandIn
{
    internal sealed record Registration(string SourceId, string PluginKey, string TenantId, string? Secret, string? Algorithm,
        string? SignatureHeader, string? ApiKey, string? ApiKeyHeader, string? DeliveryIdHeader, string[]? AllowedIpRanges, bool IsActive);

    internal sealed record Delivery(string WebhookId, string SourceId, string PluginKey, string TenantId, string? EventType,
        byte[] RawPayload, DateTime ReceivedAt);

    internal sealed class Gateway
    {
        public Dictionary<string, Registration> Registrations { get; set; } = [];
        public ConcurrentDictionary<string, Delivery> Unacked { get; } = new();
    }

    internal sealed class WebhookHub(Gateway gateway) : Hub
    {
        public override async Task OnConnectedAsync()
        {
            foreach (var (deliveryId, delivery) in gateway.Unacked)
                await Clients.Caller.SendAsync("WebhookEvent", deliveryId, delivery);
        }

        public void Ack(string deliveryId) => gateway.Unacked.TryRemove(deliveryId, out _);
    }

    public static void MapWebhookGateway(this WebApplication app)
    {
        var gateway = app.Services.GetRequiredService<Gateway>();
        var group = app.MapGroup("/webhooks");

        group.MapPost("/api/webhooks/registrations", (List<Registration> pushed) =>
        {
            gateway.Registrations = pushed.ToDictionary(r => r.SourceId);
            return Results.Ok();
        });

        group.MapPost("/{sourceId}", async (string sourceId, HttpContext http, IHubContext<WebhookHub> hub) =>
        {
            if (!gateway.Registrations.TryGetValue(sourceId, out var registration) || !registration.IsActive)
                return Results.NotFound();

            var sender = http.Connection.RemoteIpAddress;
            if (sender is { IsIPv4MappedToIPv6: true }) sender = sender.MapToIPv4();
            if (registration.AllowedIpRanges is { Length: > 0 } ranges
                && !ranges.Any(r => sender is not null && IPNetwork.TryParse(r, out var net) && net.Contains(sender)))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            string? Header(string? name) =>
                !string.IsNullOrEmpty(name) && http.Request.Headers[name].FirstOrDefault() is { Length: > 0 } value ? value : null;
            using var buffer = new MemoryStream();
            await http.Request.Body.CopyToAsync(buffer);
            var body = buffer.ToArray();
            if (!IsAuthentic(registration, body, Header))
                return Results.Unauthorized();

            var deliveryId = Guid.NewGuid().ToString("N");
            var delivery = gateway.Unacked[deliveryId] = new Delivery(Header(registration.DeliveryIdHeader) ?? Guid.NewGuid().ToString(),
                registration.SourceId, registration.PluginKey, registration.TenantId, Header("X-GitHub-Event"), body, DateTime.UtcNow);
            await hub.Clients.All.SendAsync("WebhookEvent", deliveryId, delivery);
            return Results.Accepted();
        });

        // Only a host holding the gateway's token reaches the hub (negotiate and connection alike).
        app.UseWhen(c => c.Request.Path.StartsWithSegments("/webhooks/hub"), hubOnly => hubOnly.Use(async (context, next) =>
        {
            var token = StandInServer.Bearer(context.Request) ?? context.Request.Query["access_token"].FirstOrDefault();
            if (app.Configuration["Gateway:Hub:Token"] is not { Length: > 0 } expected || token is null
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(expected)))
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else
                await next(context);
        }));
        app.MapHub<WebhookHub>("/webhooks/hub");
    }

    /// <summary>
    /// A source with an API key must send that key in its key header; any other must sign the body
    /// with HMAC-SHA256 under its secret. A source with neither is refused.
    /// </summary>
    private static bool IsAuthentic(Registration registration, byte[] body, Func<string?, string?> header)
    {
        if (!string.IsNullOrEmpty(registration.ApiKey))
            return header(registration.ApiKeyHeader) is { } key
                && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(registration.ApiKey));

        if (string.IsNullOrEmpty(registration.Secret)
            || !string.Equals(registration.Algorithm, "hmac-sha256", StringComparison.OrdinalIgnoreCase)
            || header(registration.SignatureHeader) is not { } signature)
            return false;

        var hex = signature.Trim();
        if (hex.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase)) hex = hex["sha256=".Length..];
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(registration.Secret), body);
        try { return CryptographicOperations.FixedTimeEquals(expected, Convert.FromHexString(hex)); }
        catch (FormatException) { return false; }
    }
}

/*
 * Lists, counts, replays and dismisses the lifecycle failures recorded in the failure sink,
 * passing the tenant read from the identity context into every sink call. When that tenant is null
 * or empty, listing returns an empty list, counting returns zero, and replay or dismiss return a
 * failed result instead of throwing. Replay loads the stored row, deserializes its envelope JSON,
 * refuses it if the envelope's tenant differs from the caller's, republishes it, and only then
 * deletes the row. Dismiss deletes the row without republishing it.
 */
using System.Text.Json;
using Dispatch;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.SharedKernel;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-tier <see cref="IUiLifecycleFailureService"/>.
/// Lists / replays / dismisses the tenant's recorded lifecycle failures from
/// <see cref="IInboxLifecycleFailureSink"/>, resolving the tenant from the
/// authenticated identity (via <see cref="IIdentityContext"/>). Every
/// operation carries the tenant explicitly so it can never cross tenants.
/// </summary>
public sealed class ServerLifecycleFailureService : IUiLifecycleFailureService
{
    private readonly IInboxLifecycleFailureSink _sink;
    /// <summary>
    /// Used only by replay, to push a recorded envelope back out to its subscribers.
    /// </summary>
    private readonly IPublisher _publisher;
    private readonly IIdentityContext _identity;
    private readonly ILogger<ServerLifecycleFailureService> _logger;

    /// <summary>Constructs the service.</summary>
    public ServerLifecycleFailureService(
        IInboxLifecycleFailureSink sink,
        IPublisher publisher,
        IIdentityContext identity,
        ILogger<ServerLifecycleFailureService> logger)
    {
        _sink = sink;
        _publisher = publisher;
        _identity = identity;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<UiLifecycleFailure>> ListAsync(int limit = 100, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        // A missing tenant short-circuits before any sink call; the limit is passed to the sink
        // unchanged.
        if (string.IsNullOrEmpty(tenantId)) return Array.Empty<UiLifecycleFailure>();
        var rows = await _sink.ListAsync(tenantId, limit, ct);
        return rows.Select(f => new UiLifecycleFailure
        {
            Id = f.Id,
            AggregateKey = f.AggregateKey,
            Source = f.Source,
            Action = f.Action,
            Origin = f.Origin,
            Reason = f.Reason,
            OccurredAtUtc = f.OccurredAtUtc,
        }).ToList();
    }

    /// <inheritdoc/>
    public async Task<long> CountAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        // A null or empty tenant yields zero without querying the sink.
        return string.IsNullOrEmpty(tenantId) ? 0 : await _sink.CountAsync(tenantId, ct);
    }

    /// <inheritdoc/>
    public async Task<UiLifecycleFailureActionResult> ReplayAsync(string id, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return UiLifecycleFailureActionResult.Fail("Tenant context missing.");

        // The lookup takes both tenant and id, and a null result ends the replay with a failed
        // result.
        var failure = await _sink.GetAsync(tenantId, id, ct);
        if (failure is null) return UiLifecycleFailureActionResult.Fail("That failure is no longer recorded.");

        // A corrupt or hostile row must not throw out of the caller — fail
        // closed with a message.
        InboxLifecycleEvent? envelope;
        try
        {
            // Only JsonException is caught; any other exception thrown during deserialization
            // propagates to the caller.
            envelope = JsonSerializer.Deserialize<InboxLifecycleEvent>(failure.EnvelopeJson, SafeJson.CamelCase);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Lifecycle failure {Id} has an undeserializable envelope; cannot replay", id);
            return UiLifecycleFailureActionResult.Fail("Recorded envelope is corrupt — cannot replay; dismiss it.");
        }
        // A stored JSON literal null deserializes to a null envelope without throwing, so it needs
        // this separate check.
        if (envelope is null)
            return UiLifecycleFailureActionResult.Fail("Recorded envelope is empty — cannot replay; dismiss it.");

        // The ordinal comparison requires an exact match, so an envelope tenant of "Acme" is
        // refused for a caller whose tenant is "acme".
        if (!string.Equals(envelope.ActorScope.TenantId, tenantId, StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "Refused cross-tenant lifecycle replay: caller={Caller} envelope={EnvTenant} id={Id}",
                tenantId, envelope.ActorScope.TenantId, id);
            return UiLifecycleFailureActionResult.Fail("Tenant mismatch on recorded envelope.");
        }

        // If publishing throws, the removal below never runs and the row stays recorded, so it can
        // be replayed again later.
        await _publisher.PublishAsync(envelope, ct);
        // Removed only after the publish has returned.
        await _sink.RemoveAsync(tenantId, id, ct);
        _logger.LogInformation(
            "Replayed lifecycle failure {Id} (aggregate={AggregateKey} action={Action} tenant={Tenant})",
            id, envelope.AggregateKey, envelope.Action, tenantId);
        return UiLifecycleFailureActionResult.Ok("Re-published; the subscriber will reprocess it.");
    }

    /// <inheritdoc/>
    public async Task<UiLifecycleFailureActionResult> DismissAsync(string id, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId)) return UiLifecycleFailureActionResult.Fail("Tenant context missing.");
        // The row is not looked up first, so the result is Ok whenever RemoveAsync completes,
        // whether or not a matching row existed.
        await _sink.RemoveAsync(tenantId, id, ct);
        return UiLifecycleFailureActionResult.Ok("Dismissed.");
    }
}

/*
 * Turns collective-operation problems into tenant-wide inbox items. An SLA breach, a stall and a
 * recovery each become one draft, emitted through the inbox producer under the "collective-ops"
 * source and category. Each draft uses the operation id as its correlation id and carries a small
 * JSON payload.
 */
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.CollectiveOps.Abstractions;
using System.Text.Json;

namespace ValraVan.Api.Services;

public sealed class InboxCollectiveOpEscalator : ICollectiveOpEscalator
{
    private IInboxProducer _producer;
    private const string Source = "collective-ops";

    public InboxCollectiveOpEscalator(IInboxProducer producer)
    {
        _producer = producer;
    }

    public Task EscalateSlaBreachAsync(CollectiveOperation op, DateTimeOffset deadline,
        CancellationToken ct = default)
    {
        // SourceId is the operation id plus ":sla", the same for every breach of one operation.
        // The "members" field counts members that GoalMath reports as achieved, set against
        // membersTotal.
        var draft = new InboxItemDraft
        {
            Title = "Collective op " + op.OperationId + " missed its deadline",
            Summary = "Deadline " + deadline.ToString("O") + " passed without reaching goal.",
            ContentType = "collectiveop.sla_breach",
            Priority = "high",
            Source = Source,
            SourceId = op.OperationId + ":sla",
            CorrelationId = op.OperationId,
            Category = Source,
            ContentJson = JsonSerializer.Serialize(new
            {
                operationId = op.OperationId,
                actionRef = op.ActionRef.ToString(),
                deadline,
                members = op.Members.Values.Count(GoalMath.IsAchieved),
                membersTotal = op.Members.Count,
                owner = op.Goal.Owner
            }),
        };

        return _producer.EmitTenantAsync(op.TenantId, draft, ct);
    }

    public Task EscalateStalledAsync(CollectiveOperation op, string reason,
        CancellationToken ct = default)
    {
        // SourceId embeds the stall time in round-trip format, so each distinct stall gets its own
        // id. With no StalledAt, the id ends in ":stall:".
        var draft = new InboxItemDraft
        {
            Title = "Collective op " + op.OperationId + " is stalled",
            Summary = "Bound action no longer resolves (" + reason + ").",
            ContentType = "collectiveop.stalled",
            Priority = "high",
            Source = Source,
            SourceId = op.OperationId + ":stall:" + op.StalledAt?.ToString("O"),
            CorrelationId = op.OperationId,
            Category = Source,
            ContentJson = JsonSerializer.Serialize(new
            {
                operationId = op.OperationId,
                actionRef = op.ActionRef.ToString(),
                reason,
                owner = op.Goal.Owner
            }),
        };

        return _producer.EmitTenantAsync(op.TenantId, draft, ct);
    }

    public async Task NotifyStallClearedAsync(CollectiveOperation op, CancellationToken ct = default)
    {
        var stallRow = await _producer.FindByCorrelationAsync(
            op.TenantId, op.OperationId, "collectiveop.stalled", ct);

        // The current UTC time in SourceId makes every recovery notice distinct. This draft has no
        // Summary, and its content holds only the operation id.
        var draft = new InboxItemDraft
        {
            Title = "Collective op " + op.OperationId + " recovered",
            ContentType = "collectiveop.unstalled",
            Priority = "low",
            Source = Source,
            SourceId = op.OperationId + ":unstall:" + DateTimeOffset.UtcNow.ToString("O"),
            CorrelationId = op.OperationId,
            Category = Source,
            ContentJson = JsonSerializer.Serialize(new { operationId = op.OperationId }),
        };

        await _producer.EmitTenantAsync(op.TenantId, draft, ct);
    }
}

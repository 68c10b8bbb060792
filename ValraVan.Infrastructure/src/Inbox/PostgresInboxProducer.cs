using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Inbox;
using ValraVan.Plugin.Abstractions;
using Dispatch;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Inbox;

public sealed partial class PostgresInboxProducer : IInboxProducer
{
    private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;
    private readonly IInboxRuleEngine _ruleEngine;
    private readonly IPublisher? _publisher;
    private readonly IInboxEventSignificanceClassifier? _classifier;
    private readonly IProviderErrorDetector? _errorDetector;
    private readonly ILogger<PostgresInboxProducer> _logger;

    public PostgresInboxProducer(
        IDbContextFactory<ValraVanDbContext> dbFactory, IInboxRuleEngine ruleEngine,
        ILogger<PostgresInboxProducer> logger, IPublisher? publisher = null,
        IInboxEventSignificanceClassifier? classifier = null, IProviderErrorDetector? errorDetector = null)
    {
        _dbFactory = dbFactory; _ruleEngine = ruleEngine; _publisher = publisher;
        _classifier = classifier; _errorDetector = errorDetector; _logger = logger;
    }

    public Task<Guid> EmitAsync(ScopeContext scope, InboxItemDraft draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // A row persisted without a tenant or user would end up under the wrong domain,
        // so fail loud before anything is written.
        if (string.IsNullOrWhiteSpace(scope.TenantId) || string.IsNullOrWhiteSpace(scope.UserId))
        {
            throw new InvalidOperationException(
                "InboxProducer.EmitAsync requires both TenantId and UserId. " +
                "Use EmitTenantAsync for tenant-wide broadcasts.");
        }
        return InsertAsync(scope.TenantId, scope.UserId, draft, ct);
    }

    // Tenant-wide broadcast: no single user is stamped on the row.
    public Task<Guid> EmitTenantAsync(string tenantId, InboxItemDraft draft, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        // "__tenant__" stands in for the user column, so the row is never owned by a real user id.
        return InsertAsync(tenantId, "__tenant__", draft, ct);
    }

    // Approver-targeted broadcast: one row visible to every holder of an approver target.
    // EmitAsync would stamp one row per approver; this writes exactly one, shared.
    // ApproverTargets is embedded inside ContentJson, which keeps the change inside the existing
    // content column.
    public Task<Guid> EmitToApproversAsync(
        string tenantId, IReadOnlyList<string> approverTargets, InboxItemDraft draft, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentNullException.ThrowIfNull(approverTargets);
        if (approverTargets.Count == 0)
            throw new ArgumentException(
                "An approver-targeted inbox item needs at least one target; an empty set is visible to nobody.",
                nameof(approverTargets));
        // "__targets__" is deliberately distinct from the "__tenant__" sentinel.
        return InsertAsync(tenantId, "__targets__", draft, ct, approverTargets);
    }

    private async Task<Guid> InsertAsync(
        string tenantId, string userId, InboxItemDraft draft, CancellationToken ct,
        IReadOnlyList<string>? approverTargets = null)
    {
        var now = DateTime.UtcNow;
        // Tenant rules (category, correlation, ...) shape the draft before it is stored.
        draft = _ruleEngine.Apply(draft, tenantId);

        var entity = new InboxItemEntity
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            UserId = userId,
            Source = draft.Source,
            SourceId = draft.SourceId,
            SourceUrl = draft.SourceUrl,
            ContentType = draft.ContentType,
            Title = ClampField(draft.Title, MaxTitleLen)!,
            Summary = ClampField(draft.Summary, MaxSummaryLen),
            ContentJson = ClampField(draft.ContentJson, MaxContentJsonLen),
            Status = "pending",
            Priority = draft.Priority,
            Category = draft.Category,
            SuggestedAction = draft.SuggestedAction,
            SuggestedOperation = draft.SuggestedOperation,
            OperationParametersJson = draft.OperationParameters.Count > 0
                ? System.Text.Json.JsonSerializer.Serialize(draft.OperationParameters)
                : null,
            Tags = draft.Tags.ToArray(),
            SecurityFlags = draft.SecurityFlags.ToArray(),
            EscalationTtlSec = draft.EscalationTtlSec,
            ExpiresAt = draft.ExpiresAt,
            RemoteUpdatedAt = draft.RemoteUpdatedAt,
            RemoteVersion = draft.RemoteVersion,
            ExperienceId = draft.ExperienceId,
            RelatedItemIds = draft.RelatedItemIds.Count > 0 ? draft.RelatedItemIds.ToArray() : null,
            ParentItemId = draft.ParentItemId,
            AggregateKey = draft.AggregateKey,
            UnitOfWork = draft.UnitOfWork,
            CreatedAt = now,
            UpdatedAt = now
        };

        // The correlation id is stored in its own nullable column, not in ContentJson.
        entity.CorrelationId = draft.CorrelationId;

        // ApproverTargets ride in the ContentJson envelope.
        if (approverTargets is not null)
        {
            // Parse throws if ContentJson is not valid JSON, and EnumerateObject throws if the
            // root is not an object. Either one aborts the emit before anything is written. A null
            // ContentJson is treated as an empty object.
            using var doc = System.Text.Json.JsonDocument.Parse(draft.ContentJson ?? "{}");
            using var ms = new System.IO.MemoryStream();
            using (var w = new System.Text.Json.Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                foreach (var p in doc.RootElement.EnumerateObject())
                    p.WriteTo(w);
                // The array is appended after the copied properties. If the draft already had an
                // ApproverTargets property, the output holds the name twice.
                w.WriteStartArray("ApproverTargets");
                foreach (var t in approverTargets) w.WriteStringValue(t);
                w.WriteEndArray();
                w.WriteEndObject();
            }
            entity.ContentJson = System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
        if (tenantId == "__backoffice__" && entity.ContentJson is not null)
        {
            // This parses the already-enveloped content, so it acts on targets added just above as
            // well as any the draft carried. It throws on non-object JSON, as the block above
            // does.
            using var doc = System.Text.Json.JsonDocument.Parse(entity.ContentJson);
            using var ms = new System.IO.MemoryStream();
            using (var w = new System.Text.Json.Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (string.Equals(p.Name, "ApproverTargets", StringComparison.OrdinalIgnoreCase))
                    {
                        // On the back-office tenant only the "tier-downgrade-review" target
                        // survives. Every other target is dropped, and the array may end up empty.
                        w.WriteStartArray("ApproverTargets");
                        foreach (var t in p.Value.EnumerateArray())
                            if (string.Equals(t.GetString(), "tier-downgrade-review", StringComparison.OrdinalIgnoreCase))
                                w.WriteStringValue(t.GetString());
                        w.WriteEndArray();
                    }
                    else
                    {
                        p.WriteTo(w);
                    }
                w.WriteEndObject();
            }
            entity.ContentJson = System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }

        // The flag tells the insert that the row is a shared approver row rather than a per-user
        // or tenant row.
        return await InsertWithCoalesceAsync(entity, approverTargets is not null, ct).ConfigureAwait(false);
    }

    // Given the tenant/correlation a source entity was emitted under, find that entity's inbox
    // item so a later resolution step knows which row to resolve.
    public async Task<Guid?> FindByCorrelationAsync(
        string tenantId, string correlationId, string? contentType = null, CancellationToken ct = default)
    {
        var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using var ctxScope = ctx.ConfigureAwait(false);
        // The normalised correlation id is read only from its own column.
        var query = ctx.InboxItems
            .Where(i => i.TenantId == tenantId && i.CorrelationId == correlationId);
        // Only narrow by contentType when the caller asks for one.
        if (!string.IsNullOrWhiteSpace(contentType))
            query = query.Where(i => i.ContentType == contentType);
        // A superseded/resolved row could still match; prefer the still-actionable one.
        query = query.OrderByDescending(i => i.Status != "completed" && i.Status != "rejected");
        var id = await query.Select(i => (Guid?)i.Id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return id;
    }

    private bool IsUniqueViolation(DbUpdateException ex)
    {
        // An injected detector fully replaces the built-in check, including its false answers.
        if (_errorDetector is not null)
        {
            return _errorDetector.IsUniqueConstraintViolation(ex);
        }

        // The driver exception may be wrapped at any depth, so the whole InnerException chain is
        // walked.
        for (var e = (Exception?)ex; e is not null; e = e.InnerException)
        {
            if (e.GetType().Name == "PostgresException")
            {
                var sqlState = e.GetType().GetProperty("SqlState")?.GetValue(e) as string;
                // 23505 is the SQLSTATE for unique_violation. It is matched by type name and
                // reflection, so no hard reference to the Npgsql driver is needed here.
                if (sqlState is not null && sqlState == "23505") return true;
            }
        }
        return false;
    }

    // Column-max clamp before the insert reaches the text-column limit.
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(value))]
    private static string? ClampField(string? value, int max)
    {
        if (value is null || value.Length <= max) return value;
        var cut = max - 1; // leave room for the ellipsis marker
        // Cut is max minus one, so the ellipsis brings the result back to exactly max chars. For
        // max = 10, nine chars plus "…" make ten. If char cut-1 is a high surrogate, keeping it
        // would leave half a pair, so one more char is dropped and the result is one shorter than
        // max.
        if (char.IsHighSurrogate(value[cut - 1])) cut--; // never split a surrogate pair
        return value[..cut] + "…";
    }
}

/*
 * Stores and reads inbox items in Postgres through EF Core, creating a fresh DbContext from the
 * injected factory for every operation so no tracked state is shared between calls. Reads pass
 * through Visible, which limits rows to the caller's tenant and to rows that are owned by the
 * caller, system rows, tenant-wide rows or shared with approver targets matching the caller's
 * tokens. Writes use the narrower Writable predicate, which leaves out the approver-target case.
 * Status changes funnel through SetResolution, which pre-reads the row, then issues one set-based
 * update guarded by the non-terminal predicate; ToActionResult turns its outcome into a message.
 * Streaming and bulk methods use Ungated access and keyset paging on Id, and MapToItem and
 * MapActivityToItem turn rows into InboxItem values while tolerating malformed JSON.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using ValraVan.Storage.EfCore;
using Microsoft.EntityFrameworkCore;
using ValraVan.Storage.EfCore.Entities;
using Dispatch;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel.Approvals;
using JsonException = System.Text.Json.JsonException;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonDocument = System.Text.Json.JsonDocument;
using JsonElement = System.Text.Json.JsonElement;
using JsonValueKind = System.Text.Json.JsonValueKind;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// Postgres-backed implementation of <see cref="IInboxService"/>.
/// Uses <see cref="IDbContextFactory{TContext}"/> so each operation gets a fresh DbContext.
/// </summary>
public sealed class PostgresInboxStore : IInboxService
{
    /// <summary>
    /// Each public method creates its own context from this factory and disposes it with await
    /// using, so contexts never outlive a single call.
    /// </summary>
    private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;
    private readonly IPublisher? _publisher;
    private readonly ILogger<PostgresInboxStore>? _logger;

    // ── Scope-gating helpers ───────────────────────────────────────────────
    // A row is visible when the caller owns it, when it is a system or
    // tenant-wide row, or when it is shared with approver targets that match
    // one of the caller's user / role / group tokens.
    private static IQueryable<InboxItemEntity> Visible(ValraVanDbContext db, ScopeContext scope)
    {
        // The token list is built once per query and captured by the predicate below for the
        // Contains check against each row's ApproverTargets.
        var tokens = ApproverTokensFor(scope);
        // Tokens are empty only when the user id is empty and there are no roles or groups; then
        // the simpler predicate without the array test is used.
        if (tokens.Count == 0)
        {
            return db.InboxItems.Where(e =>
                e.TenantId == scope.TenantId &&
                (e.UserId == scope.UserId ||
                 e.UserId == "system" ||
                 e.UserId == "__tenant__"));
        }

        // A row owned by "__targets__" is visible only when its ApproverTargets array shares at
        // least one entry with the caller's tokens. For example, a row targeting the role token
        // for a role the caller holds is shown to that caller.
        return db.InboxItems.Where(e =>
            e.TenantId == scope.TenantId &&
            (e.UserId == scope.UserId ||
             e.UserId == "system" ||
             e.UserId == "__tenant__" ||
             (e.UserId == "__targets__" && e.ApproverTargets!.Any(t => tokens.Contains(t)))));
    }

    // Projects the scope into approver-target tokens: user, roles and groups.
    // Groups are normalised to match how targets are stored.
    private static List<string> ApproverTokensFor(ScopeContext scope)
    {
        // Capacity is one user token plus one per role and group; for example, 2 roles and 1 group
        // reserve 4 slots.
        var tokens = new List<string>(1 + scope.Roles.Count + scope.Groups.Count);
        // An empty user id adds no user token, so only role and group tokens can match in that
        // case.
        if (!string.IsNullOrEmpty(scope.UserId))
            tokens.Add($"{ApproverTargetType.UserId}:{scope.UserId}");
        foreach (var role in scope.Roles)
            tokens.Add($"{ApproverTargetType.Role}:{role}");
        // Groups pass through NormalizeGroup so the token text compares equal to the stored target
        // string; roles and the user id are used as given.
        foreach (var group in scope.Groups)
            tokens.Add($"{ApproverTargetType.Group}:{ApproverTargets.NormalizeGroup(group)}");
        return tokens;
    }

    // Write predicate: a row is writable by the actor when they own it or it is
    // a system or tenant-wide row.
    private static IQueryable<InboxItemEntity> Writable(ValraVanDbContext db, ScopeContext scope)
        => db.InboxItems.Where(e =>
            e.TenantId == scope.TenantId &&
            (e.UserId == scope.UserId ||
             e.UserId == "system" ||
             e.UserId == "__tenant__"));

    // Unscoped access for system paths (GetByIdSystemAsync, streaming, bulk updates).
    private static DbSet<InboxItemEntity> Ungated(ValraVanDbContext db)
        => db.InboxItems;
    // ───────────────────────────────────────────────────────────────────────

    public PostgresInboxStore(
        IDbContextFactory<ValraVanDbContext> dbFactory,
        IPublisher? publisher = null,
        ILogger<PostgresInboxStore>? logger = null)
    {
        // Only the factory is required; publisher and logger may be null.
        ArgumentNullException.ThrowIfNull(dbFactory);
        _dbFactory = dbFactory;
        _publisher = publisher;
        _logger = logger;
    }

    /// <summary>
    /// Unread means AckedAt is null. Within this store AckedAt is set only by an acknowledge
    /// transition in SetResolution, so deferred or pending items still count as unread.
    /// </summary>
    public async Task<int> GetUnreadCountAsync(ScopeContext scope, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await Visible(db, scope)
            .CountAsync(e => e.AckedAt == null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts the visible items created after <paramref name="since"/>; without a
    /// threshold every visible item counts.
    /// </summary>
    public async Task<int> GetUnseenCountAsync(ScopeContext scope, DateTime? since, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var query = Visible(db, scope);
        // A null threshold counts every visible row, whatever its status or acknowledgement.
        if (!since.HasValue)
            return await query.CountAsync(ct).ConfigureAwait(false);
        var cutoff = since.Value;
        // The comparison is strict, so an item created exactly at the cutoff is not counted.
        return await query.CountAsync(e => e.CreatedAt > cutoff, ct).ConfigureAwait(false);
    }

    public async Task<InboxStats> GetStatsAsync(ScopeContext scope, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The aggregation is delegated to a GetStatsAsync extension on the visible query, so the
        // stats cover only rows the caller can see.
        return await Visible(db, scope).AsQueryable().GetStatsAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<InboxItem>> ListAsync(
        ScopeContext scope, InboxFilter? filter = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var q = Visible(db, scope).AsQueryable();
        // Each filter field narrows the query independently; null fields add no condition, and a
        // null filter leaves only the default limit.
        if (filter?.Status != null) q = q.Where(e => e.Status == filter.Status);
        if (filter?.ContentType != null) q = q.Where(e => e.ContentType == filter.ContentType);
        if (filter?.Source != null) q = q.Where(e => e.Source == filter.Source);
        // UnreadOnly must be exactly true; false and null both keep acknowledged rows.
        if (filter?.UnreadOnly == true) q = q.Where(e => e.AckedAt == null);
        // Results are newest first, capped at filter.Take or 50 when it is unset. The projection
        // computes the child count and the unseen-activity flag in the same database query.
        // Activity counts as unseen when it was logged after the item's ack time, or after its
        // creation if it was never acked.
        var rows = await q.OrderByDescending(e => e.CreatedAt).Take(filter?.Take ?? 50)
            .Select(e => new
            {
                Entity = e,
                ChildCount = db.InboxItems.Count(c => c.ParentItemId == e.Id),
                HasUnseenActivity = db.InboxActivity.Any(a => a.AggregateId == e.Id && a.At > (e.AckedAt ?? e.CreatedAt)),
            })
            .ToListAsync(ct).ConfigureAwait(false);
        // Mapping runs in memory after the query because MapToItem parses JSON.
        return rows
            .Select(r => MapToItem(r.Entity, r.ChildCount, hasUnseenActivity: r.HasUnseenActivity))
            .ToList();
    }

    // ── Paged active-inbox list ────────────────────────────────────────
    // Server-side page + count over the non-terminal rows the caller can see.
    public async Task<InboxPagedResult> GetActiveAsync(
        ScopeContext scope, InboxFilter filter, int page, int pageSize, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Pages are 1-based. Zero or negative page numbers are raised to 1 so the Skip below is
        // never negative.
        page = Math.Max(page, 1);
        // Only non-terminal rows (neither completed nor rejected) are paged. Every filter below
        // narrows this set further.
        var activeSet = Visible(db, scope).Where(NonTerminal);
        // "_active" (every non-terminal item) and "escalated" (escalated and still active) are the
        // list's synthetic status tokens; any other status is matched as written.
        if (filter.Status == "escalated") activeSet = activeSet.Where(e => e.EscalationLevel > 0);
        else if (filter.Status is not null and not "_active") activeSet = activeSet.Where(e => e.Status == filter.Status);
        // The inbox page's chips send markers: "_danger" for the danger priorities, "_approval" for
        // items at an approval gate or of an approval content type.
        if (filter.Priority == InboxPriorities.DangerSentinel) activeSet = activeSet.Where(e => InboxPriorities.Danger.Contains(e.Priority.ToLower()));
        else if (filter.Priority != null) activeSet = activeSet.Where(e => e.Priority.ToLower() == filter.Priority.ToLower());
        if (filter.Category != null) activeSet = activeSet.Where(e => e.Category == filter.Category);
        // The approval sentinel matches rows at the pending approval status or rows whose content
        // type contains the approval fragment, so both gated rows and approval-type rows are
        // listed.
        if (filter.ContentType == InboxApprovals.Sentinel)
            activeSet = activeSet.Where(e => e.Status == InboxApprovals.PendingStatus || e.ContentType.Contains(InboxApprovals.ContentTypeFragment));
        else if (filter.ContentType != null) activeSet = activeSet.Where(e => e.ContentType == filter.ContentType);
        if (filter.Source != null) activeSet = activeSet.Where(e => e.Source == filter.Source);

        // The total is counted over the fully filtered set before paging, so TotalCount reflects
        // all matches and not only this page.
        var total = await activeSet.CountAsync(ct).ConfigureAwait(false);
        // Example: page 3 with pageSize 20 skips 40 rows and returns rows 41 to 60 by newest
        // CreatedAt.
        var rows = await activeSet
            .OrderByDescending(e => e.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(e => new
            {
                Entity = e,
                ChildCount = db.InboxItems.Count(c => c.ParentItemId == e.Id),
                HasUnseenActivity = db.InboxActivity.Any(a => a.AggregateId == e.Id && a.At > (e.AckedAt ?? e.CreatedAt)),
            })
            .ToListAsync(ct).ConfigureAwait(false);

        // Page echoes the adjusted value, so a request for page 0 reports page 1.
        return new InboxPagedResult
        {
            Items = rows.Select(r => MapToItem(r.Entity, r.ChildCount, hasUnseenActivity: r.HasUnseenActivity)).ToArray(),
            TotalCount = total,
            Page = page,
            PageSize = pageSize,
        };
    }

    public async Task<InboxItem?> GetByIdAsync(ScopeContext scope, Guid id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Returns null both for a missing id and for a row the caller cannot see, so the two cases
        // cannot be told apart.
        var row = await Visible(db, scope)
            .Where(e => e.Id == id)
            .Select(e => new { Entity = e, ChildCount = db.InboxItems.Count(c => c.ParentItemId == e.Id) })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return row is null ? null : MapToItem(row.Entity, row.ChildCount);
    }

    public async Task<InboxItem?> GetByIdSystemAsync(string tenantId, Guid id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Bypasses the visibility gate and filters only by tenant and id, so the caller needs no
        // user scope.
        var row = await Ungated(db)
            .Where(e => e.TenantId == tenantId && e.Id == id)
            .Select(e => new { Entity = e, ChildCount = db.InboxItems.Count(c => c.ParentItemId == e.Id) })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return row is null ? null : MapToItem(row.Entity, row.ChildCount);
    }

    public async Task<IReadOnlyList<InboxItem>> GetTimelineAsync(
        ScopeContext scope, Guid aggregateId, int limit = 50, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The aggregate's AckedAt becomes the threshold that flags children and activity as new.
        // It is null when the aggregate is unacked or not visible, and then nothing is flagged
        // new.
        var seenThreshold = await Visible(db, scope)
            .Where(e => e.Id == aggregateId)
            .Select(e => e.AckedAt)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // Loads the aggregate itself and its direct children, capped at limit before the merge.
        var items = await Visible(db, scope)
            .Where(e => e.Id == aggregateId || e.ParentItemId == aggregateId)
            .OrderByDescending(e => e.CreatedAt)
            .Take(limit)
            .ToListAsync(ct).ConfigureAwait(false);
        // Activity is read only when at least one visible row exists for the aggregate, so an
        // aggregate the caller cannot see yields an empty timeline.
        if (items.Count == 0) return Array.Empty<InboxItem>();

        // Activity is filtered by aggregate id alone; the row check above has already established
        // visibility.
        var activities = await db.InboxActivity
            .Where(a => a.AggregateId == aggregateId)
            .OrderByDescending(a => a.At)
            .Take(limit)
            .ToListAsync(ct).ConfigureAwait(false);

        // Items are mapped with a child count of 0. The two lists are merged newest first and cut
        // again to limit, so with limit 50 and 50 of each kind, the result is the 50 newest across
        // both.
        return items.Select(e => MapToItem(e, 0, seenThreshold))
            .Concat(activities.Select(a => MapActivityToItem(a, seenThreshold)))
            .OrderByDescending(i => i.CreatedAt)
            .Take(limit)
            .ToList();
    }

    public async Task<IReadOnlyList<InboxItem>> GetByCorrelationAsync(
        ScopeContext scope, string correlationId, Guid excludeId, int limit = 10, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Returns other visible rows that share the correlation id, newest first, mapped without
        // child counts.
        var rows = await Visible(db, scope)
            .Where(e => e.CorrelationId == correlationId && e.Id != excludeId)
            .OrderByDescending(e => e.CreatedAt)
            .Take(limit)
            .ToListAsync(ct).ConfigureAwait(false);
        return rows.Select(e => MapToItem(e)).ToList();
    }

    private static InboxItem MapActivityToItem(InboxActivityEntity a, DateTime? seenThreshold)
    {
        // A parse failure leaves details null. DeriveActivityText then falls back to defaults such
        // as "done" and level 0.
        JsonDocument? details = null;
        if (!string.IsNullOrEmpty(a.DetailsJson))
        {
            try
            {
                details = JsonDocument.Parse(a.DetailsJson);
            }
            catch
            {
                // Malformed details are shown without content.
            }
        }

        var (title, summary) = DeriveActivityText(a, details?.RootElement);
        // Activity rows are shown as InboxItem entries with an empty status and "gf.activity."
        // plus the action as their content type. ParentItemId points at the aggregate so they nest
        // under it.
        return new InboxItem
        {
            Id = a.Id.ToString(),
            Title = title,
            Summary = summary,
            Status = string.Empty,
            ContentType = "gf.activity." + a.Action,
            Source = a.Source,
            ContentJson = details,
            CreatedAt = a.At,
            ParentItemId = a.AggregateId,
            AggregateKey = a.AggregateKey,
            IsActivity = true,
            IsNewSinceSeen = seenThreshold.HasValue && a.At > seenThreshold.Value,
        };
    }

    private static (string Title, string? Summary) DeriveActivityText(InboxActivityEntity a, JsonElement? details)
    {
        // The title comes from the action and the actor. The summary comes from one string
        // property of the details, chosen by action. Unknown actions fall back to "<action> by
        // <actor>" with no summary.
        var actor = a.Actor;
        switch (a.Action)
        {
            case "acked":
                return ("Acknowledged by " + actor, null);
            case "deferred":
                return ("Deferred by " + actor, null);
            case "resolved":
                // Example: details {"resolution":"Fixed"} with actor u1 gives "Resolved (fixed) by
                // u1". Without a resolution the text reads "done".
                return ("Resolved (" + (ReadString("resolution") ?? "done").ToLowerInvariant() + ") by " + actor, ReadString("notes"));
            case "reopened":
                return ("Reopened by " + actor, ReadString("reason"));
            case "escalated":
                // A missing or non-numeric newLevel reads as 0, giving for example "Escalated to
                // level 0 by u1".
                return ($"Escalated to level {ReadNewLevel()} by {actor}", ReadString("note"));
            case "deescalated":
                return ($"De-escalated to level {ReadNewLevel()} by {actor}", ReadString("note"));
            case "commented":
                return ("Commented by " + actor, ReadString("text"));
            case "workflow_approved":
                return ("Approved by " + actor, ReadString("reason"));
            case "workflow_rejected":
                return ("Rejected by " + actor, ReadString("reason"));
            case "agent_synthesis":
                return ("Agent synthesis by " + actor, ReadString("synthesis"));
            default:
                return (a.Action + " by " + actor, null);
        }

        // Returns the property only when details is a JSON object and the value is a JSON string;
        // any other shape gives null rather than throwing.
        string? ReadString(string prop)
            => details is { ValueKind: JsonValueKind.Object } root
               && root.TryGetProperty(prop, out var value)
               && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        // Reads newLevel only when details is an object and the value is a JSON number; otherwise
        // it returns 0.
        int ReadNewLevel()
            => details is { ValueKind: JsonValueKind.Object } root
               && root.TryGetProperty("newLevel", out var value)
               && value.ValueKind == JsonValueKind.Number
                ? value.GetInt32()
                : 0;
    }

    public async Task AcknowledgeAsync(string itemId, ScopeContext scope, CancellationToken ct = default)
    {
        // This overload ignores ids that are not GUIDs and discards the result, so the caller gets
        // no signal when the id is bad or the transition fails.
        if (Guid.TryParse(itemId, out var id))
            await AcknowledgeInternalAsync(id, scope, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The result-returning overload shares the same internal path as the string overload.
    /// </summary>
    public Task<InboxActionResult> AcknowledgeAsync(ScopeContext scope, Guid id, CancellationToken ct = default)
        => AcknowledgeInternalAsync(id, scope, ct);

    internal async Task<InboxActionResult> AcknowledgeInternalAsync(Guid id, ScopeContext scope, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The pre-read lets a repeated acknowledge return early. Without it, SetResolution would
        // rewrite AckedAt and AckedBy.
        var current = await Writable(db, scope)
            .Where(e => e.Id == id)
            .Select(e => new { e.Status })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        if (current is null) return InboxActionResult.Fail("Item not found.");
        // An already-acknowledged row returns Ok without being touched, so the first
        // acknowledgement's time and actor are kept.
        if (current.Status == "acknowledged") return InboxActionResult.Ok();
        // Other states go through SetResolution, which still refuses completed, rejected,
        // pending-approval and workflow-bound rows.
        return ToActionResult(await SetResolution(id, scope, "acknowledged", ct).ConfigureAwait(false), "acknowledged");
    }

    public async Task RejectAsync(string itemId, ScopeContext scope, CancellationToken ct = default)
    {
        // As with the string acknowledge overload, an unparsable id or a refused transition is
        // silently ignored.
        if (Guid.TryParse(itemId, out var id))
            await SetResolution(id, scope, "rejected", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The reason is passed as the note, and SetResolution stores it as ResolutionNote because
    /// rejected is a resolving status.
    /// </summary>
    public async Task<InboxActionResult> RejectAsync(ScopeContext scope, Guid id, string? reason, CancellationToken ct = default)
        => ToActionResult(await SetResolution(id, scope, "rejected", ct, reason).ConfigureAwait(false), "rejected");

    /// <summary>
    /// Resolving maps to the completed status. A null request passes a null note, which keeps any
    /// existing ResolutionNote.
    /// </summary>
    public async Task<InboxActionResult> ResolveAsync(ScopeContext scope, Guid id, ResolveRequest? request, CancellationToken ct = default)
        => ToActionResult(await SetResolution(id, scope, "completed", ct, request?.Notes).ConfigureAwait(false), "completed");

    /// <summary>
    /// SetResolution sets DeferredUntil to now plus DefaultDeferral. The note is passed along, but
    /// only the completed and rejected statuses store it.
    /// </summary>
    public async Task<InboxActionResult> DeferAsync(ScopeContext scope, Guid id, string? note, CancellationToken ct = default)
        => ToActionResult(await SetResolution(id, scope, "deferred", ct, note).ConfigureAwait(false), "deferred");

    /// <summary>
    /// This is the only path that sets isApprovalDecision, which lets a pending_approval or
    /// workflow-bound row be completed.
    /// </summary>
    public async Task<InboxActionResult> CloseApprovalRowAsync(ScopeContext scope, Guid id, string? note, CancellationToken ct = default)
        => ToActionResult(await SetResolution(id, scope, "completed", ct, note, isApprovalDecision: true).ConfigureAwait(false), "completed");

    public async Task<InboxActionResult> ApproveAsync(ScopeContext scope, Guid id, string? otpCode, CancellationToken ct = default)
    {
        // Any non-empty OTP code fails at once. Without one, the row is completed with the fixed
        // note "Approved (no OTP)", still subject to the approval-row and workflow checks in
        // SetResolution.
        if (!string.IsNullOrEmpty(otpCode))
            return InboxActionResult.Fail("OTP-gated inbox approval is not implemented in this store. Route the approval through human:request_approval instead.");
        return ToActionResult(await SetResolution(id, scope, "completed", ct, "Approved (no OTP)").ConfigureAwait(false), "completed");
    }

    public async Task<InboxActionResult> BindWorkflowAsync(
        ScopeContext scope, Guid itemId, Guid workflowInstanceId, Guid stepInstanceId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        // One UPDATE through Writable links the row to a workflow step and moves it to
        // pending_approval. Zero affected rows means the id is missing or the caller cannot write
        // it.
        var updated = await Writable(db, scope)
            .Where(e => e.Id == itemId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.WorkflowInstanceId, (Guid?)workflowInstanceId)
                .SetProperty(e => e.WorkflowStepInstanceId, (Guid?)stepInstanceId)
                .SetProperty(e => e.Status, "pending_approval")
                .SetProperty(e => e.UpdatedAt, now), ct).ConfigureAwait(false);
        return updated == 0 ? InboxActionResult.Fail("Item not found.") : InboxActionResult.Ok();
    }

    public async Task<InboxActionResult> UpdateWorkflowStepAsync(
        ScopeContext scope, Guid itemId, Guid? newStepInstanceId, string workflowStatus, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        // The terminal workflow statuses are completed, rejected, cancelled and failed.
        var terminal = workflowStatus is "completed" or "rejected" or "cancelled" or "failed";
        // Completed and rejected carry over to the inbox row. Cancelled and failed put it back to
        // pending, and any other workflow status keeps it at pending_approval.
        var inboxStatus = workflowStatus switch
        {
            "completed" => "completed",
            "rejected" => "rejected",
            _ when terminal => "pending",
            _ => "pending_approval",
        };

        var target = Writable(db, scope).Where(e => e.Id == itemId);
        int updated;
        // On a terminal status both workflow links are cleared. Otherwise only the step id is
        // replaced and the instance id is kept.
        if (terminal)
        {
            updated = await target.ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Status, inboxStatus)
                .SetProperty(e => e.WorkflowInstanceId, (Guid?)null)
                .SetProperty(e => e.WorkflowStepInstanceId, (Guid?)null)
                .SetProperty(e => e.UpdatedAt, now), ct).ConfigureAwait(false);
        }
        else
        {
            // newStepInstanceId may be null, which clears the step while leaving the workflow
            // instance set.
            updated = await target.ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Status, inboxStatus)
                .SetProperty(e => e.WorkflowStepInstanceId, newStepInstanceId)
                .SetProperty(e => e.UpdatedAt, now), ct).ConfigureAwait(false);
        }
        return updated == 0 ? InboxActionResult.Fail("Item not found.") : InboxActionResult.Ok();
    }

    public async Task<InboxActionResult> UnbindWorkflowAsync(ScopeContext scope, Guid itemId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        // Clears both workflow links and resets the status to pending, whatever the current status
        // is.
        var updated = await Writable(db, scope)
            .Where(e => e.Id == itemId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.WorkflowInstanceId, (Guid?)null)
                .SetProperty(e => e.WorkflowStepInstanceId, (Guid?)null)
                .SetProperty(e => e.Status, "pending")
                .SetProperty(e => e.UpdatedAt, now), ct).ConfigureAwait(false);
        return updated == 0 ? InboxActionResult.Fail("Item not found.") : InboxActionResult.Ok();
    }

    public async IAsyncEnumerable<IReadOnlyList<InboxItem>> StreamByTenantAsync(
        string tenantId, int batchSize, [EnumeratorCancellation] CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Keyset paging starts from Guid.Empty as the key. Each batch takes rows with an Id
        // greater than the last one returned, ordered by Id.
        var lastSeenId = Guid.Empty;
        while (true)
        {
            // AsNoTracking keeps the one context, which lives for the whole stream, from holding
            // every entity it has read.
            var batch = await Ungated(db)
                .AsNoTracking()
                .Where(e => e.TenantId == tenantId && e.Id.CompareTo(lastSeenId) > 0)
                .OrderBy(e => e.Id)
                .Take(batchSize)
                .ToListAsync(ct).ConfigureAwait(false);
            // The loop stops on an empty or short batch, which avoids an extra query when the last
            // batch is partial. For example, batchSize 100 over 250 rows gives batches of 100, 100
            // and 50 from three queries.
            if (batch.Count == 0) yield break;
            // The key is read from the entity before mapping, because mapped items carry Id as a
            // string.
            lastSeenId = batch[^1].Id;
            yield return batch.Select(e => MapToItem(e)).ToList();
            if (batch.Count < batchSize) yield break;
        }
    }

    public async Task BulkUpdateCanonicalTagsAsync(IReadOnlyList<(Guid, string[])> updates, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Each entry is its own UPDATE, matched by id only, with no tenant or visibility filter.
        // An id with no row updates nothing and raises no error.
        foreach (var (id, tags) in updates)
        {
            await Ungated(db)
                .Where(x => x.Id == id)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.CanonicalTags, tags), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// This is the shared status transition for acknowledge, reject, resolve, defer, approve and
    /// close-approval. It reads status and workflow id first so it can return a specific refusal,
    /// then writes with a guarded update.
    /// </summary>
    private async Task<SetResolutionResult> SetResolution(
        Guid id, ScopeContext scope, string status, CancellationToken ct, string? note = null, bool isApprovalDecision = false)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var preState = await Writable(db, scope)
            .Where(e => e.Id == id)
            .Select(e => new { e.Status, e.WorkflowInstanceId })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        if (preState is null) return SetResolutionResult.NotFound;
        // Completed and rejected are terminal; this method never moves a row out of either.
        if (preState.Status == "completed") return SetResolutionResult.AlreadyCompleted;
        if (preState.Status == "rejected") return SetResolutionResult.AlreadyRejected;
        // Unless the call is an approval decision, rows at pending_approval or bound to a workflow
        // are refused. The approval check runs first, so a pending_approval row that is also
        // workflow-bound reports ApprovalRow.
        if (!isApprovalDecision && preState.Status == "pending_approval") return SetResolutionResult.ApprovalRow;
        if (!isApprovalDecision && preState.WorkflowInstanceId is not null) return SetResolutionResult.WorkflowActive;

        // Only completed and rejected stamp ResolvedAt and ResolvedBy and store the note.
        var resolving = status is "completed" or "rejected";
        var now = DateTime.UtcNow;
        // Only a deferral computes a wake time; deferring at 09:00 UTC sets DeferredUntil to 09:00
        // UTC the next day.
        DateTime? deferUntil = status == "deferred" ? now.Add(DefaultDeferral) : null;
        // The actor is the email when present, then the user id, otherwise "system". Blank or
        // whitespace values are skipped.
        var actor = !string.IsNullOrWhiteSpace(scope.Email) ? scope.Email
            : !string.IsNullOrWhiteSpace(scope.UserId) ? scope.UserId
            : "system";

        // The NonTerminal guard repeats the pre-check inside the UPDATE. If another call completes
        // or rejects the row between the read and this write, zero rows change. Each property is
        // set conditionally in SQL: resolution fields change only for resolving statuses, ack
        // fields only for acknowledged, and DeferredUntil and DeferredBy are cleared by any
        // transition other than deferred. A null note keeps the existing ResolutionNote.
        var updated = await Writable(db, scope)
            .Where(e => e.Id == id)
            .Where(NonTerminal)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Status, status)
                .SetProperty(e => e.ResolvedAt, e => resolving ? (DateTime?)now : e.ResolvedAt)
                .SetProperty(e => e.ResolvedBy, e => resolving ? actor : e.ResolvedBy)
                .SetProperty(e => e.ResolutionNote, e => resolving ? note ?? e.ResolutionNote : e.ResolutionNote)
                .SetProperty(e => e.AckedAt, e => status == "acknowledged" ? (DateTime?)now : e.AckedAt)
                .SetProperty(e => e.AckedBy, e => status == "acknowledged" ? actor : e.AckedBy)
                .SetProperty(e => e.DeferredUntil, e => status == "deferred" ? deferUntil : null)
                .SetProperty(e => e.DeferredBy, e => status == "deferred" ? actor : null)
                .SetProperty(e => e.UpdatedAt, now), ct).ConfigureAwait(false);

        // A row that vanished or turned terminal after the pre-read maps to NotFound, so the
        // caller sees "Item not found." in both cases.
        return updated == 0 ? SetResolutionResult.NotFound : SetResolutionResult.Ok;
    }

    /// <summary>
    /// Maps each refusal to a message that names the requested status. NotFound and any unlisted
    /// value fall through to the default message.
    /// </summary>
    private static InboxActionResult ToActionResult(SetResolutionResult r, string targetStatus) => r switch
    {
        SetResolutionResult.Ok => InboxActionResult.Ok(),
        SetResolutionResult.ApprovalRow => InboxActionResult.Fail("This row is a pending approval — approve or deny it; it cannot be resolved as an ordinary item."),
        SetResolutionResult.AlreadyCompleted => InboxActionResult.Fail("Already completed; cannot transition to " + targetStatus + "."),
        SetResolutionResult.AlreadyRejected => InboxActionResult.Fail("Already rejected; cannot transition to " + targetStatus + "."),
        SetResolutionResult.WorkflowActive => InboxActionResult.Fail("Row is bound to a running workflow; '" + targetStatus + "' is not allowed. Cancel the workflow first."),
        _ => InboxActionResult.Fail("Item not found."),
    };

    public async Task<IReadOnlyList<string>> ListSourcesAsync(ScopeContext scope, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Distinct sources over every visible row, terminal rows included, sorted by the database.
        return await Visible(db, scope)
            .Select(e => e.Source)
            .Distinct()
            .OrderBy(s => s)
            .ToListAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<InboxContentTypeUsage>> ListContentTypesAsync(ScopeContext scope, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Grouping in the database reports, per content type, whether any row has an aggregate key
        // and whether any row lacks one; a type can have both flags.
        var rows = await Visible(db, scope)
            .GroupBy(e => e.ContentType)
            .Select(g => new
            {
                Value = g.Key,
                OnAggregates = g.Any(e => e.AggregateKey != null),
                OnEvents = g.Any(e => e.AggregateKey == null),
            })
            .ToListAsync(ct).ConfigureAwait(false);

        // Blank or whitespace content types are dropped before prefixes are derived from the rest.
        var types = rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Value))
            .Select(r => new InboxContentTypeUsage(r.Value, r.OnAggregates, r.OnEvents))
            .ToList();

        // Each dotted type also contributes its namespace prefix ("a.b." for "a.b.c").
        var prefixes = types
            .Where(t => t.Value.Contains('.'))
            .GroupBy(t => t.Value.Substring(0, t.Value.LastIndexOf('.') + 1))
            .Select(g => new InboxContentTypeUsage(g.Key, g.Any(t => t.OnAggregates), g.Any(t => t.OnEvents)));

        // Prefixes that equal an existing entry or come from several types are merged by OR-ing
        // their flags. For example, "a.b.c" on aggregates and "a.b.d" on events yield "a.b." with
        // both flags true. Only the immediate prefix is produced, not "a.".
        return types
            .Concat(prefixes)
            .GroupBy(t => t.Value)
            .Select(g => new InboxContentTypeUsage(g.Key, g.Any(t => t.OnAggregates), g.Any(t => t.OnEvents)))
            .OrderBy(t => t.Value)
            .ToList();
    }

    public async Task<IReadOnlyList<string>> ListKindsAsync(ScopeContext scope, string source, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Example: source "git" and content type "git.pr.opened" strip to "pr.opened", then keep
        // the segment after the last dot, "opened". A type without the source prefix keeps only
        // its own last segment.
        var prefix = source + ".";
        var contentTypes = await Visible(db, scope)
            .Where(e => e.Source == source)
            .Select(e => e.ContentType)
            .Distinct()
            .ToListAsync(ct).ConfigureAwait(false);

        // The prefix strip is case-insensitive, and kinds that differ only by case collapse into
        // one entry.
        return contentTypes
            .Select(ct2 => ct2.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? ct2[prefix.Length..] : ct2)
            .Select(rest => rest.Contains('.') ? rest[(rest.LastIndexOf('.') + 1)..] : rest)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<IReadOnlyList<string>> ListSubtypesAsync(ScopeContext scope, string source, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Flattens the CanonicalTags of the source's visible rows into one distinct, sorted list,
        // with the unnesting done in the database query.
        return await Visible(db, scope)
            .Where(e => e.Source == source)
            .SelectMany(e => e.CanonicalTags!)
            .Distinct()
            .OrderBy(t => t)
            .ToListAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<InboxFilterTreeNode>> GetFilterTreeAsync(ScopeContext scope, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Loads the source, content type and tags of every visible row into memory, then builds
        // the tree there.
        var rows = await Visible(db, scope)
            .Select(e => new { e.Source, e.ContentType, e.CanonicalTags })
            .ToListAsync(ct).ConfigureAwait(false);

        // Builds a tree of source, then kind, then subtype, each with a count. Sources group
        // case-sensitively, while kinds and subtypes group case-insensitively, and kinds are
        // derived the same way as in ListKindsAsync.
        return rows
            .GroupBy(r => r.Source)
            .Select(srcGroup =>
            {
                var prefix = srcGroup.Key + ".";
                var kinds = srcGroup
                    .Select(r =>
                    {
                        var rest = r.ContentType.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                            ? r.ContentType[prefix.Length..]
                            : r.ContentType;
                        var kind = rest.Contains('.') ? rest[(rest.LastIndexOf('.') + 1)..] : rest;
                        return (Kind: kind, Tags: r.CanonicalTags);
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.Kind))
                    .GroupBy(x => x.Kind, StringComparer.OrdinalIgnoreCase)
                    .Select(kg =>
                    {
                        var subtypes = kg
                            .SelectMany(x => x.Tags ?? Array.Empty<string>())
                            .Where(t => !string.IsNullOrWhiteSpace(t))
                            .GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
                            .Select(tg => new InboxFilterSubtypeCount(tg.Key, tg.Count()))
                            .OrderBy(s => s.Subtype, StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        // The kind count is the number of rows of that kind. Subtype counts tally
                        // tag occurrences, so a row with two tags counts once under each, and the
                        // counts need not add up to the kind count.
                        return new InboxFilterKindNode(kg.Key, kg.Count(), subtypes);
                    })
                    .OrderBy(k => k.Kind, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The source count includes rows whose kind came out blank, so it can exceed the
                // sum of its kinds' counts.
                return new InboxFilterTreeNode(srcGroup.Key, srcGroup.Count(), kinds);
            })
            .OrderBy(n => n.Source)
            .ToList();
    }

    public async Task<IReadOnlyList<InboxUnitOfWorkCount>> GetUnitOfWorkRollupAsync(
        ScopeContext scope, string source, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Counts the non-terminal visible rows for one source per unit of work; rows without a
        // unit of work are left out.
        var rows = await Visible(db, scope)
            .Where(NonTerminal)
            .Where(e => e.Source == source && e.UnitOfWork != null)
            .GroupBy(e => e.UnitOfWork!)
            .Select(g => new { UnitOfWork = g.Key, ActiveCount = g.Count() })
            .ToListAsync(ct).ConfigureAwait(false);
        return rows
            .Select(b => new InboxUnitOfWorkCount(b.UnitOfWork, b.ActiveCount))
            .OrderBy(b => b.UnitOfWork)
            .ToList();
    }

    public async Task<IReadOnlyList<InboxResolvedItem>> GetResolvedByUnitOfWorkAsync(
        ScopeContext scope, string source, string unitOfWork, DateTime? sinceUtc, int limit = 200, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Returns completed or rejected rows, newest resolution first. A null sinceUtc disables
        // the time filter, and the note falls back to the status text when there is no resolution
        // note.
        return await Visible(db, scope)
            .Where(e => e.Source == source && e.UnitOfWork == unitOfWork)
            .Where(e => e.Status == "completed" || e.Status == "rejected")
            .Where(e => sinceUtc == null || e.ResolvedAt >= sinceUtc)
            .OrderByDescending(e => e.ResolvedAt)
            .Take(limit)
            .Select(e => new InboxResolvedItem(e.Id, e.Title, e.ContentType, e.ResolutionNote ?? e.Status, e.ResolvedAt))
            .ToListAsync(ct).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<IReadOnlyList<InboxUnitOfWorkBackfillRow>> StreamMissingUnitOfWorkAsync(
        IReadOnlyList<string> sources, int batchSize, [EnumeratorCancellation] CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var lastSeenId = Guid.Empty;
        while (true)
        {
            // Uses the same keyset loop as StreamByTenantAsync, but across all tenants, selecting
            // rows with no unit of work whose source is in the list. Rows filled in by
            // BulkUpdateUnitOfWorkAsync between batches drop out of later queries without shifting
            // the Id cursor.
            var batch = await Ungated(db)
                .Where(e => e.UnitOfWork == null && sources.Contains(e.Source) && e.Id.CompareTo(lastSeenId) > 0)
                .OrderBy(e => e.Id)
                .Take(batchSize)
                .Select(e => new InboxUnitOfWorkBackfillRow(e.Id, e.Source, e.AggregateKey!, e.Title))
                .ToListAsync(ct).ConfigureAwait(false);
            if (batch.Count == 0) yield break;
            lastSeenId = batch[^1].Id;
            yield return batch;
            if (batch.Count < batchSize) yield break;
        }
    }

    public async Task BulkUpdateUnitOfWorkAsync(IReadOnlyList<(Guid, string)> updates, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        foreach (var (id, unitOfWork) in updates)
        {
            // Each pair is a separate UPDATE matched by id only, with no tenant filter.
            await Ungated(db)
                .Where(x => x.Id == id)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.UnitOfWork, unitOfWork), ct).ConfigureAwait(false);
        }
    }

    // Keeps only the newest row of each thread: a row is dropped when a visible
    // sibling in the same parent/correlation thread was updated more recently.
    internal static IQueryable<InboxItemEntity> LatestPerThread(
        ValraVanDbContext db, ScopeContext scope, IQueryable<InboxItemEntity> query)
        => query.Where(e => !Visible(db, scope).Any(o =>
            o.Id != e.Id &&
            o.ParentItemId == e.ParentItemId &&
            (o.CorrelationId ?? o.AggregateKey) == (e.CorrelationId ?? e.AggregateKey) &&
            (o.RemoteUpdatedAt ?? o.CreatedAt) > (e.RemoteUpdatedAt ?? e.CreatedAt)));

    private static InboxItem MapToItem(
        InboxItemEntity e, int aggregateChildCount = 0, DateTime? seenThreshold = null, bool hasUnseenActivity = false)
    {
        JsonDocument? content = null;
        if (!string.IsNullOrEmpty(e.ContentJson))
        {
            try
            {
                // A parse failure leaves ContentJson null, so a single malformed row does not fail
                // the whole list.
                content = JsonDocument.Parse(e.ContentJson);
            }
            catch
            {
                // Malformed content is shown without a payload.
            }
        }

        // Null arrays become empty collections, so consumers need not null-check tags, security
        // flags, canonical tags or approver targets. IsNewSinceSeen is false when no threshold is
        // given.
        return new InboxItem
        {
            Id = e.Id.ToString(),
            Title = e.Title,
            Summary = e.Summary,
            Status = e.Status,
            Priority = e.Priority,
            ContentType = e.ContentType,
            Category = e.Category,
            Source = e.Source,
            Tags = e.Tags?.ToList() ?? new List<string>(),
            SecurityFlags = e.SecurityFlags?.ToList() ?? new List<string>(),
            ContentJson = content,
            PresentedJson = e.PresentedJson,
            PresenterVersion = e.PresenterVersion,
            EscalationLevel = e.EscalationLevel,
            OccurrenceCount = e.OccurrenceCount,
            CreatedAt = e.CreatedAt,
            ResolvedAt = e.ResolvedAt,
            ResolvedBy = e.ResolvedBy,
            DeferredUntil = e.DeferredUntil,
            ExpiresAt = e.ExpiresAt,
            ParentItemId = e.ParentItemId,
            CorrelationId = e.CorrelationId,
            SuggestedOperation = e.SuggestedOperation,
            OperationParameters = ParseOperationParameters(e.OperationParametersJson),
            AggregateKey = e.AggregateKey,
            SourceUrl = e.SourceUrl,
            AggregateChildCount = aggregateChildCount,
            IsNewSinceSeen = seenThreshold.HasValue && e.CreatedAt > seenThreshold.Value,
            HasUnseenActivity = hasUnseenActivity,
            WorkflowInstanceId = e.WorkflowInstanceId,
            WorkflowStepInstanceId = e.WorkflowStepInstanceId,
            CanonicalTags = e.CanonicalTags ?? Array.Empty<string>(),
            UserId = e.UserId,
            ApproverTargets = e.ApproverTargets ?? Array.Empty<string>(),
        };
    }

    private static Dictionary<string, string>? ParseOperationParameters(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            // Only a flat object of string values deserializes. A number or nested value raises
            // JsonException, which yields null.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// SetResolution adds this to the current UTC time to compute DeferredUntil, so deferrals last
    /// one day.
    /// </summary>
    public static readonly TimeSpan DefaultDeferral = TimeSpan.FromDays(1);

    /// <summary>
    /// This is an expression tree so it can be used inside query Where clauses. Completed and
    /// rejected are the only statuses it treats as terminal.
    /// </summary>
    private static readonly Expression<Func<InboxItemEntity, bool>> NonTerminal =
        e => e.Status != "completed" && e.Status != "rejected";

    /// <summary>
    /// SetResolution returns one of these outcomes, and ToActionResult turns each into a message.
    /// </summary>
    private enum SetResolutionResult
    {
        Ok,
        NotFound,
        AlreadyCompleted,
        AlreadyRejected,
        WorkflowActive,
        ApprovalRow,
    }
}

/*
 * Serves workflow case lists and details from the read store to the UI, confined to the viewer's
 * tenant. ListAsync builds a tenant-scoped query from optional filters and returns one page with
 * the total count. GetAsync loads a single case, returns null when its tenant differs, and asks
 * the optional suspension store what each suspended token waits on. ListForAggregateAsync pages
 * through all of the tenant's cases at the maximum page size and loads each one's detail to test
 * its participants.
 */
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiWorkflowService"/> over the workflow read model. Every read is
/// scoped to the viewer's tenant; without one the lists are empty and no case is found.
/// </summary>
public sealed class ServerWorkflowService : IUiWorkflowService
{
    private readonly IWorkflowReadStore _cases;
    private readonly IIdentityContext _identity;
    /// <summary>
    /// When this is null, every token's wait kind reports Unknown.
    /// </summary>
    private readonly ISuspensionStore? _suspensions;

    public ServerWorkflowService(IWorkflowReadStore cases, IIdentityContext identity, ISuspensionStore? suspensions = null)
    {
        _cases = cases;
        _identity = identity;
        _suspensions = suspensions;
    }

    /// <inheritdoc />
    public async Task<UiWorkflowPage> ListAsync(
        string? definitionKey = null,
        string? status = null,
        string? node = null,
        int limit = 100,
        int offset = 0,
        CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        // This early page echoes the caller's offset as given, even a negative one, unlike the
        // clamped offset returned below.
        if (string.IsNullOrEmpty(tenantId)) return new UiWorkflowPage([], 0, offset);

        // An unknown status name matches no case rather than widening to every status.
        WorkflowStatus? statusFilter = null;
        if (!string.IsNullOrWhiteSpace(status))
        {
            if (!Enum.TryParse<WorkflowStatus>(status, ignoreCase: true, out var parsed))
                return new UiWorkflowPage([], 0, offset);
            statusFilter = parsed;
        }

        // Blank filters become null so they do not restrict the query. Limit is clamped to
        // 1..MaxLimit and offset to at least 0: limit 0 with offset -5 queries 1 row from offset
        // 0.
        var query = new WorkflowQuery(
            TenantId: tenantId,
            DefinitionKey: string.IsNullOrWhiteSpace(definitionKey) ? null : definitionKey,
            Status: statusFilter,
            Node: string.IsNullOrWhiteSpace(node) ? null : node,
            Limit: Math.Clamp(limit, 1, WorkflowQuery.MaxLimit),
            Offset: Math.Max(0, offset));
        // Count and list are two separate reads of the same query, so the total covers every match
        // while the rows hold only the requested page.
        var total = await _cases.CountAsync(query, ct).ConfigureAwait(false);
        var rows = await _cases.ListAsync(query, ct).ConfigureAwait(false);
        return new UiWorkflowPage(rows.Select(ToRow).ToList(), total, query.Offset);
    }

    /// <inheritdoc />
    public async Task<UiWorkflowDetail?> GetAsync(string caseId, CancellationToken ct = default)
    {
        var detail = await LoadInTenantAsync(caseId, ct).ConfigureAwait(false);
        if (detail is null) return null;

        var tokens = new List<UiWorkflowToken>(detail.Tokens.Count);
        foreach (var t in detail.Tokens)
        {
            tokens.Add(new UiWorkflowToken(t.TokenId, t.Node, t.Scope, t.Suspended, t.SuspendedRequestId,
                await WaitKindAsync(t, ct).ConfigureAwait(false)));
        }
        var participants = detail.Participants.ToDictionary(p => p.Key, p => (string?)p.Value, StringComparer.Ordinal);
        return new UiWorkflowDetail(ToRow(detail.Summary), tokens, participants);
    }

    /// <summary>
    /// A case touches an aggregate when one of its participants names it, bare or as the entity
    /// id of a <c>type:id</c> reference. Every case of the tenant is examined, newest first.
    /// </summary>
    public async Task<IReadOnlyList<UiWorkflowRow>> ListForAggregateAsync(string aggregateKey, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrWhiteSpace(aggregateKey)) return [];

        var found = new List<UiWorkflowRow>();
        // The loop stops at the first page shorter than MaxLimit. A tenant whose case count is an
        // exact multiple of MaxLimit costs one extra, empty read.
        for (var offset = 0; ; offset += WorkflowQuery.MaxLimit)
        {
            var page = await _cases.ListAsync(
                new WorkflowQuery(TenantId: tenantId, Limit: WorkflowQuery.MaxLimit, Offset: offset), ct).ConfigureAwait(false);
            foreach (var summary in page)
            {
                // This read has no tenant check of its own; it relies on the summaries coming from
                // a query already filtered to the tenant.
                var detail = await _cases.GetAsync(summary.WorkflowId, ct).ConfigureAwait(false);
                if (detail is not null && detail.Participants.Values.Any(v => Names(v, aggregateKey)))
                    found.Add(ToRow(summary));
            }
            if (page.Count < WorkflowQuery.MaxLimit) break;
        }
        return found;
    }

    /// <summary>
    /// Matches exactly, or as the part after the last colon, ordinal and case-sensitive. For key
    /// "42", "42" and "order:42" match, while "order:142" and "42:x" do not.
    /// </summary>
    internal static bool Names(string participant, string aggregateKey)
        => string.Equals(participant, aggregateKey, StringComparison.Ordinal)
           || participant.EndsWith(":" + aggregateKey, StringComparison.Ordinal);

    private async Task<WorkflowDetail?> LoadInTenantAsync(string caseId, CancellationToken ct)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrWhiteSpace(caseId)) return null;
        var detail = await _cases.GetAsync(caseId, ct).ConfigureAwait(false);
        // A case from another tenant comes back as null, the same as a missing one, so callers
        // cannot tell the two apart.
        return detail is not null && string.Equals(detail.Summary.TenantId, tenantId, StringComparison.Ordinal)
            ? detail
            : null;
    }

    /// <summary>A suspended token waits on a child case when its suspension names one, else on a decision.</summary>
    private async Task<UiWorkflowWaitKind> WaitKindAsync(WorkflowTokenView token, CancellationToken ct)
    {
        // No lookup is made for a running token, a suspension without a request id, or when there
        // is no suspension store. A request id with no stored record also gives Unknown.
        if (!token.Suspended || string.IsNullOrEmpty(token.SuspendedRequestId) || _suspensions is null)
            return UiWorkflowWaitKind.Unknown;
        var record = await _suspensions.GetAsync(token.SuspendedRequestId, ct).ConfigureAwait(false);
        return record is null ? UiWorkflowWaitKind.Unknown
            : record.IsSubprocess ? UiWorkflowWaitKind.Subprocess
            : UiWorkflowWaitKind.Approval;
    }

    private static UiWorkflowRow ToRow(WorkflowSummary s) => new(
        s.WorkflowId, s.DefinitionKey, s.DefinitionVersion, s.Status.ToString(),
        s.TokenCount, s.SuspendedCount, s.StartedAt, s.LastEventAt, s.FailureReason);
}

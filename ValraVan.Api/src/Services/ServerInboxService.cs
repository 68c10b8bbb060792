/*
 * Adapts the domain inbox service to the UI inbox contract. Each public method builds a
 * ScopeContext, either from the caller's user and tenant ids or from the ambient identity for
 * filter-tree lookups. It then calls the inbox service and turns domain items into UI models
 * carrying catalogue-offered actions. Operation execution and approval decisions go to two helper
 * objects built once in the constructor. Both receive MakeScope as a delegate, so their requests
 * are scoped exactly like the ones made here. Reject and complete first recheck the approval gate,
 * refusing the change when the item needs an approval the caller cannot give.
 */
using System.Text.Json;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Plugin.Host.Consent;
using ValraVan.Plugin.Host.Dispatch;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

// ReSharper disable once CheckNamespace
namespace ValraVan.Api.Services;

public sealed class ServerInboxService : IUiInboxService
{
    private readonly IInboxService _inboxService;
    private readonly IIdentityContext _identity;
    private readonly IInboxApprovalGate _gate;
    /// <summary>
    /// Optional. When it is null, every presented item gets an empty OfferedActions list instead of
    /// failing.
    /// </summary>
    private readonly InboxActionCatalogue? _actions;
    private readonly InboxOperationExecutor _operations;
    private readonly InboxApprovalActions _approvals;

    public ServerInboxService(
        IInboxService inboxService,
        IPluginDispatcher pluginDispatcher,
        IEnumerable<IPluginCommandResolver> resolvers,
        IIdentityContext identity,
        IInboxApprovalGate gate,
        ILogger<ServerInboxService> logger,
        TypedDispatchConsentGate? consentGate = null,
        IApprovalDecisionService? approvalDecision = null,
        IInboxAggregateStore? aggregates = null,
        InboxActionCatalogue? actions = null)
    {
        _inboxService = inboxService;
        _identity = identity;
        _gate = gate;
        _actions = actions;
        // The executor shares the inbox service, gate and action catalogue with this class. It
        // also gets MakeScope as a method group, so its scopes carry the same identity-matching
        // rules as the methods below.
        _operations = new InboxOperationExecutor(
            inboxService, pluginDispatcher, resolvers, gate, consentGate, MakeScope, logger, aggregates, actions);
        // Approval decisions use the same MakeScope delegate. The approval decision service may be
        // null here, and InboxApprovalActions receives it as given.
        _approvals = new InboxApprovalActions(
            inboxService, identity, approvalDecision, MakeScope, logger);
    }

    // Approve/deny a pending approval. Delegates to InboxApprovalActions; the resolved
    // approval's stored continuation is what carries the outcome back to whatever asked.
    public Task<UiInboxOperationResult> ApproveApprovalAsync(string requestId, CancellationToken ct = default)
        => _approvals.DecideAsync(requestId, ApprovalStatus.Approved, ct);

    /// <summary>
    /// Mirrors ApproveApprovalAsync, sending Denied through the same DecideAsync path.
    /// </summary>
    public Task<UiInboxOperationResult> DenyApprovalAsync(string requestId, CancellationToken ct = default)
        => _approvals.DecideAsync(requestId, ApprovalStatus.Denied, ct);

    // True only when the item has a live approval gate the caller can NOT decide. This is
    // the server-side recheck so the guarantee holds even if the client misreads the gate.
    private async Task<bool> ApprovalDeniedAsync(ScopeContext scope, Guid id, CancellationToken ct)
    {
        // The lookup uses the caller's scope, so an item outside that scope reads as null.
        var item = await _inboxService.GetByIdAsync(scope, id, ct);
        if (item is null) return false; // not in scope; the act path reports "not found"
        var gate = await _gate.EvaluateForItemAsync(item, ct);
        // An item with no approval requirement, or one the caller may approve, passes. Only a
        // required approval the caller cannot give blocks the action.
        return gate.RequiresApproval && !gate.CallerCanApprove;
    }

    // Platform stats (total / pending / critical / pending-approval).
    public async Task<UiInboxStats> GetStatsAsync(string userId, string tenantId, CancellationToken ct)
    {
        var scope = MakeScope(userId, tenantId);
        var s = await _inboxService.GetStatsAsync(scope, ct);
        return new UiInboxStats
        {
            TotalActive = s.TotalActive, Pending = s.Pending,
            Critical = s.Critical, PendingApproval = s.PendingApproval
        };
    }

    public async Task<IReadOnlyList<UiInboxItem>> ListAsync(
        string userId, string tenantId, UiInboxFilter filter, CancellationToken ct)
    {
        var scope = MakeScope(userId, tenantId);
        var items = await _inboxService.ListAsync(scope, ToDomainFilter(filter), ct);
        return items.Select(Present).ToList();
    }

    public async Task<UiInboxPagedResult> ListPagedAsync(string userId, string tenantId, UiInboxFilter filter,
        int page, int pageSize, CancellationToken ct)
    {
        var scope = MakeScope(userId, tenantId);
        // The UI counts pages from 0, the store from 1.
        var result = await _inboxService.GetActiveAsync(scope, ToDomainFilter(filter), page + 1, pageSize, ct);
        return new UiInboxPagedResult
        {
            Items = result.Items.Select(Present).ToList(),
            TotalCount = result.TotalCount, Page = result.Page - 1, PageSize = result.PageSize
        };
    }

    /// <summary>
    /// A null UI filter becomes a null domain filter, and the inbox service decides what unfiltered
    /// means. Every field except Status and Rows is copied unchanged.
    /// </summary>
    private static InboxFilter? ToDomainFilter(UiInboxFilter? filter) => filter is null ? null : new InboxFilter
    {
        // The UI's "_active" chip asks for every status.
        Status = filter.Status == "_active" ? null : filter.Status, Priority = filter.Priority, ContentType = filter.ContentType,
        Source = filter.Source, Kind = filter.Kind, CanonicalTag = filter.CanonicalTag,
        Query = filter.Query, Rows = ToRows(filter.Rows),
        LatestPerThread = filter.LatestPerThread,
        ExcludeContentTypes = filter.ExcludeContentTypes,
        Expression = filter.Expression
    };

    /// <summary>
    /// Null, unknown or misspelled values fall back to Aggregates; parsing ignores case, so
    /// "aggregates" and "Aggregates" map to the same value.
    /// </summary>
    internal static InboxRows ToRows(string? rows) =>
        Enum.TryParse<InboxRows>(rows, ignoreCase: true, out var r) ? r : InboxRows.Aggregates;

    public async Task<UiInboxItem?> GetByIdAsync(string itemId, string userId, string tenantId, CancellationToken ct)
    {
        // An id that is not a Guid returns null, the same answer as an item not found in scope.
        if (!Guid.TryParse(itemId, out var guid)) return null;
        var scope = MakeScope(userId, tenantId);
        var item = await _inboxService.GetByIdAsync(scope, guid, ct);
        return item is null ? null : Present(item);
    }

    public Task AcknowledgeAsync(string itemId, string userId, string tenantId, CancellationToken ct)
    {
        var scope = MakeScope(userId, tenantId);
        // Acknowledge passes the raw string id straight through. Unlike reject and complete, it
        // does no approval recheck.
        return _inboxService.AcknowledgeAsync(itemId, scope, ct);
    }

    public async Task<IReadOnlyList<UiInboxItem>> GetTimelineAsync(string aggregateId, string userId, string tenantId, int limit, CancellationToken ct)
    {
        // A malformed aggregate id yields an empty timeline rather than an error.
        if (!Guid.TryParse(aggregateId, out var guid)) return Array.Empty<UiInboxItem>();
        var scope = MakeScope(userId, tenantId);
        var events = await _inboxService.GetTimelineAsync(scope, guid, limit, ct);
        return events.Select(Present).ToList();
    }

    public async Task<IReadOnlyList<UiInboxItem>> GetRelatedAsync(string correlationId, string excludeId, string userId, string tenantId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(correlationId)) return Array.Empty<UiInboxItem>();
        // The parse result is ignored. A missing or malformed excludeId leaves exclude as
        // Guid.Empty, which is then passed as the id to leave out.
        Guid.TryParse(excludeId, out var exclude);
        var scope = MakeScope(userId, tenantId);
        // At most 10 related items are requested.
        var items = await _inboxService.GetByCorrelationAsync(scope, correlationId, exclude, 10, ct);
        return items.Select(Present).ToList();
    }

    public async Task RejectAsync(string itemId, string userId, string tenantId, CancellationToken ct)
    {
        var scope = MakeScope(userId, tenantId);
        // The gate check runs only for Guid ids. A non-Guid id skips it and goes to RejectAsync as
        // the raw string. A blocked reject throws, whereas CompleteAsync reports the same refusal
        // as a failed result.
        if (Guid.TryParse(itemId, out var rejGuid) && await ApprovalDeniedAsync(scope, rejGuid, ct))
            throw new UnauthorizedAccessException("Approval required: you are not an approver for this item.");
        await _inboxService.RejectAsync(itemId, scope, ct);
    }

    public async Task<UiInboxOperationResult> CompleteAsync(string itemId, string userId, string tenantId, string? note, CancellationToken ct)
    {
        // Complete reports bad input through the result object instead of throwing.
        if (!Guid.TryParse(itemId, out var guid))
            return new UiInboxOperationResult { Success = false, Error = "Invalid inbox item id." };
        var scope = MakeScope(userId, tenantId);
        if (await ApprovalDeniedAsync(scope, guid, ct))
            return new UiInboxOperationResult { Success = false, Error = "Approval required: you are not an approver for this item." };
        // Completion is a resolve with the fixed resolution "completed". The optional note is
        // stored as the resolve notes.
        var r = await _inboxService.ResolveAsync(scope, guid, new ResolveRequest { Resolution = "completed", Notes = note }, ct);
        return r.Success
            ? new UiInboxOperationResult { Success = true, Message = "Marked complete." }
            : new UiInboxOperationResult { Success = false, Error = r.Error ?? "Failed to complete." };
    }

    public Task<UiInboxOperationResult> ExecuteOperationAsync(string itemId, string userId, string tenantId, string? operation = null, CancellationToken ct = default)
        => _operations.ExecuteAsync(itemId, userId, tenantId, operation, ct);

    // Filter-tree vocabulary, scoped to the current identity.
    public Task<IReadOnlyList<string>> ListSourcesAsync(CancellationToken ct = default)
    {
        // These lookups receive no userId, so the scope comes from the current identity.
        var scope = MakeScopeFromIdentity();
        return _inboxService.ListSourcesAsync(scope, ct);
    }

    public Task<IReadOnlyList<string>> ListKindsAsync(string source, CancellationToken ct = default)
    {
        var scope = MakeScopeFromIdentity();
        return _inboxService.ListKindsAsync(scope, source, ct);
    }

    public Task<IReadOnlyList<string>> ListSubtypesAsync(string source, CancellationToken ct = default)
    {
        var scope = MakeScopeFromIdentity();
        return _inboxService.ListSubtypesAsync(scope, source, ct);
    }

    // Union of Kinds across all sources, sorted case-insensitively.
    public async Task<IReadOnlyList<string>> ListAllKindsAsync(CancellationToken ct = default)
    {
        var scope = MakeScopeFromIdentity();
        var sources = await _inboxService.ListSourcesAsync(scope, ct);
        // The set ignores case, so "Deploy" from one source and "deploy" from another count once,
        // keeping whichever spelling was added first. Kinds are fetched one source at a time, one
        // query per source.
        var allKinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var src in sources)
        {
            var kinds = await _inboxService.ListKindsAsync(scope, src, ct);
            foreach (var kind in kinds) allKinds.Add(kind);
        }
        return allKinds.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // The source→kind→subtype tree for the filter, scoped to the caller.
    public async Task<IReadOnlyList<UiInboxFilterTreeNode>> GetFilterTreeAsync(CancellationToken ct = default)
    {
        var scope = MakeScopeFromIdentity();
        var tree = await _inboxService.GetFilterTreeAsync(scope, ct);
        // Copies the three-level tree into UI nodes, keeping each level's count and the order the
        // inbox service returned.
        return tree.Select(n => new UiInboxFilterTreeNode(n.Source, n.Count,
            n.Kinds.Select(k => new UiInboxFilterKind(k.Kind, k.Count,
                k.Subtypes.Select(s => new UiInboxFilterSubtype(s.Subtype, s.Count)).ToList()))
             .ToList())).ToList();
    }

    /// <summary>
    /// Identity details are attached only when userId equals the current identity's UserId under
    /// ordinal comparison. That match is case-sensitive, so "U1" against an identity of "u1" gets
    /// empty email, roles and groups. UserId and TenantId are always taken from the arguments.
    /// </summary>
    private ScopeContext MakeScope(string userId, string tenantId) => new()
    {
        // Carry email/roles/groups only when they describe THIS caller; any other userId
        // gets empty values. CallerChannel stays Ui regardless.
        UserId = userId, TenantId = tenantId,
        Email  = string.Equals(userId, _identity.UserId, StringComparison.Ordinal)
            ? _identity.Email ?? string.Empty
            : string.Empty,
        Roles  = string.Equals(userId, _identity.UserId, StringComparison.Ordinal)
            ? _identity.Roles : [],
        Groups = string.Equals(userId, _identity.UserId, StringComparison.Ordinal)
            ? _identity.Groups : [],
        // Server UI page is an interactive surface.
        CallerChannel = Plugin.Abstractions.Consent.CallerChannel.Ui,
    };

    // No userId known at this call site (filter-tree lookups). Resolve it from the identity.
    private ScopeContext MakeScopeFromIdentity() => _identity.ToInteractiveScope("system");

    // Build the UI model for one inbox item and enrich it with the catalogue-offered
    // actions for (Source, ContentType, AggregateKey?, Status). The content RootElement
    // gives params-dependent operations the value they need to become offerable.
    private UiInboxItem Present(InboxItem i) => Map(i) with
    {
        OfferedActions = OfferedActions(i)
    };

    /// <summary>
    /// Each catalogue action is copied field by field into a UI action. The item's content root,
    /// suggested operation and parameters are passed so the catalogue can judge operations that
    /// need parameter values.
    /// </summary>
    private List<UiInboxAction> OfferedActions(InboxItem i)
    {
        if (_actions is null) return [];
        return _actions
            .For(i.Source, i.ContentType, i.AggregateKey, i.Status, i.ContentJson?.RootElement,
                i.SuggestedOperation, i.OperationParameters)
            .Select(a =>
                new UiInboxAction(a.Operation, a.Label, a.Parameters, a.Confirm, a.Tone))
            .ToList();
    }

    /// <summary>
    /// Fields are copied one to one. Only CanonicalTags and ApproverTargets are normalised, with
    /// null becoming an empty collection so UI code need not null-check them.
    /// </summary>
    private static UiInboxItem Map(InboxItem i) => new()
    {
        Id = i.Id, Title = i.Title, Summary = i.Summary, Status = i.Status,
        Priority = i.Priority, ContentType = i.ContentType, Category = i.Category,
        Source = i.Source, Tags = i.Tags, SecurityFlags = i.SecurityFlags,
        ContentJson = i.ContentJson, PresentedJson = i.PresentedJson,
        EscalationLevel = i.EscalationLevel, OccurrenceCount = i.OccurrenceCount,
        CreatedAt = i.CreatedAt, ResolvedAt = i.ResolvedAt, ResolvedBy = i.ResolvedBy,
        DeferredUntil = i.DeferredUntil, ExpiresAt = i.ExpiresAt,
        IsNewSinceSeen = i.IsNewSinceSeen, HasUnseenActivity = i.HasUnseenActivity, IsActivity = i.IsActivity, ParentItemId = i.ParentItemId,
        CorrelationId = i.CorrelationId, SuggestedOperation = i.SuggestedOperation,
        OperationParameters = i.OperationParameters, SourceUrl = i.SourceUrl,
        AggregateChildCount = i.AggregateChildCount, AggregateKey = i.AggregateKey,
        WorkflowInstanceId = i.WorkflowInstanceId, WorkflowStepInstanceId = i.WorkflowStepInstanceId,
        UserId = i.UserId,
        CanonicalTags = i.CanonicalTags ?? [],
        ApproverTargets = i.ApproverTargets ?? [],
    };
}

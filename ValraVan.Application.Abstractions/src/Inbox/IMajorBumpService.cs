using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Initiate a MajorBump for a UnitOfWork. Emits an InboxItemDraft in-process — the same
/// call the real registering step handler's dispatch already makes via ResolveRequiredService
/// once it moves behind a plugin boundary; in-process stand-in until then.
/// </summary>
public interface IMajorBumpService
{
    /// <summary>
    /// Creates the canonical row (emitted under content_type=MajorVersionRegistered; stage/version
    /// are the TARGET values) and bumps the tracker row's own
    /// major_version/stage/version/lifecycle_state. No event categorization keyed on this row's
    /// content_type/Unit ever runs, and scope-at-emission is inherited verbatim — never elevated or
    /// touching one plugin's items from another plugin.
    /// </summary>
    Task<MajorBumpResult> InitiateMajorBumpAsync(string tenantId, string workUnitId, string fromLine, string? reason, ScopeContext scope, string initialStage = "alpha", CancellationToken ct = default);
}

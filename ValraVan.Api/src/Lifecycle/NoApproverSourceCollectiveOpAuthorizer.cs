using ValraVan.CollectiveOps.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Lifecycle;

/// <summary>
/// Shim. <c>WorkflowApproverRuleAuthorizer</c> merged
/// workflow-defined approver rules; <c>ValraVan.Workflow.*</c> is gone and
/// nothing has replaced it as an approver source. <b>This is the same
/// fail-closed answer the previous authorizer gave when no rule matched
/// anyone</b> (<c>return false</c>) — this is not a new restriction, it now
/// applies unconditionally and just gives it a name.
///
/// Collective-op approvals on this host are default-deny.
/// </summary>
public sealed class NoApproverSourceCollectiveOpAuthorizer : ICollectiveOpApprovalAuthorizer
{
    private readonly Microsoft.Extensions.Logging.ILogger<NoApproverSourceCollectiveOpAuthorizer> _logger;
    /// <summary>
    /// 0 until the warning has been logged, then 1.
    /// </summary>
    private int _warned;

    public NoApproverSourceCollectiveOpAuthorizer(
        Microsoft.Extensions.Logging.ILogger<NoApproverSourceCollectiveOpAuthorizer> logger)
    {
        _logger = logger;
    }

    public Task<bool> CanApproveAsync(
        OperationScope actor,
        CollectiveOperation op,
        CancellationToken ct = default)
    {
        // Exchange lets only the first caller see 0, so the warning is logged once per instance
        // even under concurrent calls.
        if (Interlocked.Exchange(ref _warned, 1) == 0)
        {
            _logger.LogWarning(
                "Collective-op approvals are REFUSED: the workflow approver-rule merger was removed with " +
                "ValraVan.Workflow.*, and nothing has replaced it as an approver source. This is the same " +
                "fail-closed answer the previous authorizer gave when no rule matched — not a new restriction. " +
                "Implement ICollectiveOpApprovalAuthorizer against a case-engine approver source to restore them.");
        }
        // Every approval is refused, whatever the actor or operation.
        return Task.FromResult(false);
    }
}

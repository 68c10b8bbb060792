/*
 * Puts a public interface in front of each collective-op handler (launch, approve and status), so
 * callers can depend on a port instead of the concrete handler class. Each adapter forwards every
 * argument and returns the handler's task as is, without awaiting, so the handler's exceptions and
 * cancellation reach the caller unchanged.
 */
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.CollectiveOps.Application;

namespace ValraVan.Api.Services;

/// <summary>Seam over <see cref="CollectiveOpLaunchHandler"/>.</summary>
public interface ICollectiveOpLaunchPort
{
    Task<Result<CollectiveOpSummary>> LaunchAsync(LaunchCmd cmd, OperationScope scope, CancellationToken ct);
}

/// <summary>Seam over <see cref="CollectiveOpApproveHandler"/>.</summary>
public interface ICollectiveOpApprovePort
{
    /// <summary>
    /// Approve returns its own result type rather than a Result wrapper; formInput is nullable and
    /// is passed on as received.
    /// </summary>
    Task<CollectiveOpApproveResult> ApproveAsync(
        string opId,
        IReadOnlyList<string> memberIds,
        OperationScope scope,
        IReadOnlyDictionary<string, object?>? formInput,
        CancellationToken ct);
}

/// <summary>Seam over <see cref="CollectiveOpStatusHandler"/>.</summary>
public interface ICollectiveOpStatusPort
{
    Task<Result<CollectiveOpSummary>> StatusAsync(string opId, OperationScope scope, CancellationToken ct);
}

/// <summary>Pass-through from <see cref="ICollectiveOpLaunchPort"/> to the launch handler.</summary>
internal sealed class CollectiveOpLaunchPortAdapter(CollectiveOpLaunchHandler handler) : ICollectiveOpLaunchPort
{
    /// <summary>
    /// The adapter is an expression-bodied pass-through, so no async state machine is added and the
    /// scope reaches the handler unchanged.
    /// </summary>
    public Task<Result<CollectiveOpSummary>> LaunchAsync(LaunchCmd cmd, OperationScope scope, CancellationToken ct)
        => handler.LaunchAsync(cmd, scope, ct);
}

/// <summary>Pass-through from <see cref="ICollectiveOpApprovePort"/> to the approve handler.</summary>
internal sealed class CollectiveOpApprovePortAdapter(CollectiveOpApproveHandler handler) : ICollectiveOpApprovePort
{
    /// <summary>
    /// The adapters are internal, so other assemblies reach the handlers only through the public
    /// ports.
    /// </summary>
    public Task<CollectiveOpApproveResult> ApproveAsync(
        string opId,
        IReadOnlyList<string> memberIds,
        OperationScope scope,
        IReadOnlyDictionary<string, object?>? formInput,
        CancellationToken ct)
        => handler.ApproveAsync(opId, memberIds, scope, formInput, ct);
}

using ValraVan.CollectiveOps.Abstractions;
using ValraVan.CollectiveOps.Application;

namespace ValraVan.Api.Services;

/// <summary>
/// Adapts the concrete <see cref="CollectiveOpStatusHandler"/> sealed class
/// into <see cref="ICollectiveOpStatusPort"/> so the action service can be
/// unit-tested without instantiating the full handler.
/// </summary>
internal sealed class CollectiveOpStatusPortAdapter : ICollectiveOpStatusPort
{
    private readonly CollectiveOpStatusHandler _handler;

    public CollectiveOpStatusPortAdapter(CollectiveOpStatusHandler handler) => _handler = handler;

    /// <summary>
    /// Pure pass-through: the adapter adds no checks, so scoping and error reporting are exactly
    /// the handler's own.
    /// </summary>
    public Task<Result<CollectiveOpSummary>> StatusAsync(string opId, OperationScope scope, CancellationToken ct)
        => _handler.StatusAsync(opId, scope, ct);
}

namespace ValraVan.CollectiveOps.Application;

/// <summary>D11 result of close_collective_operation: the DIRECT sink transaction
/// (aggregate + ledger + outbox) has committed before this is returned.</summary>
public sealed record CollectiveOpCloseResult(string OperationId, string Status);

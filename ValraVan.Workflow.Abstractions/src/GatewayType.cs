namespace ValraVan.Workflow.Abstractions;

/// <summary>The three MVP gateway kinds (architecture §4).</summary>
public enum GatewayType
{
    /// <summary>
    /// Routes the case down a single outgoing path chosen by its condition.
    /// </summary>
    Decision,
    Fork,
    Join
}

namespace ValraVan.Workflow.Abstractions;

/// <summary>Readiness rule for a join gateway.</summary>
public enum JoinPolicy
{
    /// <summary>
    /// Ready only when every incoming branch has arrived.
    /// </summary>
    All,
    OneOf,
    Quorum
}

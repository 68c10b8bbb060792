namespace ValraVan.Entities.Abstractions
{
    public enum DriftPolicy { Lock, Reconcile }

    /// <summary>
    /// Entity-knowledge contract: reads and changes the state of an entity.
    /// </summary>
    public interface IEntityStatusAdapter
    {
        /// <summary>Registry key under which this adapter is looked up.</summary>
        string AdapterKey { get; }

        /// <summary>
        /// The set of state ids this adapter understands.
        /// </summary>
        IReadOnlyList<string> StateVocabulary { get; }

        DriftPolicy DriftPolicy { get; }

        /// <summary>
        /// Returns the entity's current state id.
        /// </summary>
        Task<string> ReadStateAsync(EntityRef entity, CancellationToken ct = default);
        Task ApplyStateChangeAsync(EntityRef entity, string targetStateId, CancellationToken ct = default);
        Task SetFieldAsync(EntityRef entity, string field, string value, CancellationToken ct = default);
    }
}

namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>
/// Three states, not two: silence is never a no-op result — an agent that would burn a turn on a
/// meaningless attempt reads <see cref="NotSatisfied"/> as "don't waste a turn." The binary only goes
/// away when every input fact is an eternal constant.
/// </summary>
public enum PredicateState
{
    /// <summary>
    /// Some input fact is not yet KNOWN — nothing in the fact model circumscribes the answer. Unlike
    /// the two decided states, this is not a final pronouncement; a later domain event can resolve to
    /// either decided state.
    /// </summary>
    Unknown,

    /// <summary>Known, and true: response windows elapsed, thresholds met, etc.</summary>
    Satisfied,

    /// <summary>Known, and false: window still open, threshold dropped below floor, etc.</summary>
    NotSatisfied,
}

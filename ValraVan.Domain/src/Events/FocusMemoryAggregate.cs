namespace ValraVan.Domain.Events;

/// <summary>
/// Shape of an experience produced during focus.
/// </summary>
public enum FocusExperienceType
{
    Root = 0,
    Linear = 1,
    Convergent = 2,
    Branching = 3,
    Decision = 4,
}

/// <summary>
/// Source type of a staged focus item.
/// </summary>
public enum FocusItemType
{
    Cache = 0,
    Memory = 1,
    Experience = 2,
    Vector = 3,
    Context = 4,
}

/// <summary>
/// Constants for the focus memory aggregate.
/// </summary>
public static class FocusMemoryAggregate
{
    /// <summary>
    /// This is a public const, so other assemblies compile its value in. Changing it requires those
    /// assemblies to be rebuilt.
    /// </summary>
    public const string AggregateTypeName = "FocusMemory";
}

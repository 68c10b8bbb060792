namespace Dispatch;

/// <summary>
/// Base attribute for all message categories in Dispatch.
/// Carries per-category behavioral metadata via properties.
/// <para/>
/// Subclasses are built-in and cannot be extended by consumers.
/// They exist solely to carry compile-time category metadata into the source generator,
/// which reads them via the semantic model to produce category-aware registration code and routing tables.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Struct,
    Inherited = true,
    AllowMultiple = false)]
public abstract class MessageCategoryAttribute : Attribute
{
    /// <summary>
    /// When set, sequential dispatch is used when the invocation count is
    /// below this threshold; parallel dispatch is used at or above it.
    /// Default is 0, meaning parallel dispatch is always used.
    /// </summary>
    public int ParallelThreshold { get; set; }

    /// <summary>
    /// The cardinality constraint applied to handlers dispatched under this category.
    /// </summary>
    public HandlerCardinality Cardinality { get; set; }

    /// <summary>
    /// The fire-and-forget strategy hint for this category.
    /// </summary>
    public FireStrategy FireStrategy { get; set; }

    /// <summary>
    /// Handler invocation timeout in milliseconds. Zero means no timeout.
    /// Default is 0.
    /// </summary>
    public int TimeoutMs { get; set; }
}

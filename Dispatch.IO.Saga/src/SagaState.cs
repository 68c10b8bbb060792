using System;
using System.ComponentModel;

namespace Dispatch.IO.Saga;

/// <summary>
/// Convenience base for <see cref="ISagaState"/> implementations. Derive and add the saga's
/// business data as properties; the coordinator persists it via <c>ISagaStateStore.Save</c>.
/// </summary>
public abstract class SagaState : ISagaState
{
    /// <inheritdoc />
    public string CorrelationId { get; set; } = string.Empty;

    /// <inheritdoc />
    [EditorBrowsable(EditorBrowsableState.Never)]
    public int Version { get; set; }

    /// <inheritdoc />
    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool IsComplete { get; set; }
}

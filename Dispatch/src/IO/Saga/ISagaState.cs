namespace Dispatch.IO.Saga;

/// <summary>
/// The persisted state of one saga instance: its correlation, the optimistic-concurrency version
/// and the completion flag. Stores persist the whole object.
/// </summary>
public interface ISagaState
{
    /// <summary>The correlation id that locates this instance; unique per saga type.</summary>
    string CorrelationId { get; set; }

    /// <summary>The version last loaded or saved; <c>0</c> for a state that was never saved.</summary>
    int Version { get; set; }

    /// <summary>Set when the instance has finished.</summary>
    bool IsComplete { get; set; }
}

namespace Dispatch.IO.Saga;

/// <summary>
/// A saga object as the coordinator sees it: bound to its state and context before a message is
/// handled, and read back afterwards.
/// </summary>
public interface ISagaInstance
{
    /// <summary>Binds the loaded (or new) state and the per-message context.</summary>
    void Bind(ISagaState state, ISagaContext context);

    /// <summary>The bound state, including the handler's changes.</summary>
    ISagaState State { get; }
}

using System;

namespace Dispatch.IO.Saga;

/// <summary>
/// Concrete saga base. The source generator emits one <c>partial</c> declaration per subclass that
/// carries its <see cref="SagaAttribute"/>; each partial declaration holds the generated
/// <c>Handle(&lt;Message&gt;)</c> overloads and the <c>OnMessage</c> switch.
/// </summary>
/// <typeparam name="TState">The persisted state type for this saga instance.</typeparam>
public abstract class SagaBase<TState> : ISagaInstance where TState : class, ISagaState
{
    /// <summary>
    /// Null until the coordinator calls Bind; State and Context throw rather than let a handler run
    /// against an unbound instance.
    /// </summary>
    private TState? _state;
    private ISagaContext? _context;

    /// <summary>The saga's persisted state. Mutate it directly; it is what the engine contract saves.</summary>
    protected TState State => _state ?? throw new InvalidOperationException(
        "Saga state has not been bound. Sagas must be invoked through the coordinator.");

    /// <summary>The coordination surface: correlation, dispatch, timeouts, and redelivery flags.</summary>
    protected ISagaContext Context => _context ?? throw new InvalidOperationException(
        "Saga context has not been bound. Sagas must be invoked through the coordinator.");

    /// <summary>Marks the saga instance complete; the coordinator deletes its state after the handler.</summary>
    protected void Complete() => State.IsComplete = true;

    void ISagaInstance.Bind(ISagaState state, ISagaContext context)
    {
        // The cast throws InvalidCastException if the registration hands over a state of another
        // type, so the registration's state type must match TState.
        _state = (TState)state;
        _context = context;
    }

    /// <summary>
    /// Exposes the same object Bind received, so the coordinator reads back the handler's in-place
    /// mutations, including IsComplete.
    /// </summary>
    ISagaState ISagaInstance.State => State;
}

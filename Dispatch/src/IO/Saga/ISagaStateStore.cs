namespace Dispatch.IO.Saga;

/// <summary>
/// Durable home of a saga type's instances, keyed by correlation id, with an optimistic
/// concurrency check on <see cref="ISagaState.Version"/>.
/// </summary>
/// <typeparam name="TState">The saga's state type.</typeparam>
public interface ISagaStateStore<TState> where TState : class, ISagaState
{
    /// <summary>Loads the instance, or <c>null</c> when none is stored.</summary>
    Task<TState?> LoadAsync(string correlationId, CancellationToken ct);

    /// <summary>
    /// Inserts (version 0) or updates (the version last loaded) the instance and bumps
    /// <see cref="ISagaState.Version"/> on success; a lost race throws <c>SagaConcurrencyException</c>.
    /// </summary>
    Task SaveAsync(TState state, CancellationToken ct);

    /// <summary>Removes the instance; a missing one is a no-op.</summary>
    Task DeleteAsync(string correlationId, CancellationToken ct);
}

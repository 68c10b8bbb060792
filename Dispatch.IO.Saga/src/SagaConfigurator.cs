using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.IO.Saga;

/// <summary>
/// Fluent configurator for declaring a saga's message routes. A saga must declare at least one
/// starter message via <see cref="StartedBy{TMessage}"/>; additional messages use
/// <see cref="Handles{TMessage}"/>.
/// </summary>
public sealed class SagaConfigurator<TSaga, TState>
    where TSaga : SagaBase<TState>
    where TState : class, ISagaState, new()
{
    /// <summary>
    /// Keyed by message type, so declaring the same message again (with StartedBy or Handles)
    /// replaces the earlier route; the last declaration wins.
    /// </summary>
    private readonly Dictionary<Type, SagaMessageRoute> _routes = [];

    /// <summary>
    /// Declare a message that starts the saga and tells Dispatch how to derive the
    /// correlation id that locates — or creates — its durable state.
    /// </summary>
    public SagaConfigurator<TSaga, TState> StartedBy<TMessage>(Func<TMessage, string> correlationId)
        where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(correlationId);
        // Checked at configuration time so a missing handler interface fails at registration
        // rather than as an invalid cast when the Invoke delegate runs.
        EnsureImplements(typeof(IStartedBy<TMessage>));

        // The delegates cast the untyped message back to TMessage; the dispatcher must only pass a
        // message whose type matches this route's key.
        _routes[typeof(TMessage)] = new SagaMessageRoute
        {
            IsStarter = true,
            Correlate = msg => correlationId((TMessage)msg),
            Invoke = (saga, msg, ct) => ((IStartedBy<TMessage>)saga).HandleAsync((TMessage)msg, ct),
        };

        return this;
    }

    /// <summary>
    /// Declare a message a running saga reacts to, and tells Dispatch how to derive the correlation
    /// id that locates its durable state.
    /// </summary>
    public SagaConfigurator<TSaga, TState> Handles<TMessage>(Func<TMessage, string> correlationId)
        where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(correlationId);
        EnsureImplements(typeof(ISagaHandles<TMessage>));

        _routes[typeof(TMessage)] = new SagaMessageRoute
        {
            IsStarter = false,
            Correlate = msg => correlationId((TMessage)msg),
            Invoke = (saga, msg, ct) => ((ISagaHandles<TMessage>)saga).HandleAsync((TMessage)msg, ct),
        };

        return this;
    }

    internal SagaRegistration Build()
    {
        // Routes must be declared before Build; an empty configurator or one with only Handles
        // routes is rejected, because no message could ever create the saga's state.
        if (_routes.Count == 0)
            throw new InvalidOperationException(
                $"Saga '{typeof(TSaga).Name}' has no message routes. Declare at least one StartedBy<T>(...) mapping.");

        if (!_routes.Values.Any(r => r.IsStarter))
            throw new InvalidOperationException(
                $"Saga '{typeof(TSaga).Name}' has no starter message. Declare at least one StartedBy<T>(...) mapping.");

        // The registry holds the live route dictionary, so the configurator must not be reused
        // after Build.
        return new SagaRegistration
        {
            Name = typeof(TSaga).FullName ?? typeof(TSaga).Name,
            SagaType = typeof(TSaga),
            StateType = typeof(TState),
            CreateState = id => new TState { CorrelationId = id },
            LoadState = async (sp, id, ct) => await sp.GetRequiredService<ISagaStateStore<TState>>()
                .LoadAsync(id, ct).ConfigureAwait(false),
            SaveState = async (sp, state, ct) => await sp.GetRequiredService<ISagaStateStore<TState>>()
                .SaveAsync((TState)state, ct).ConfigureAwait(false),
            DeleteState = async (sp, id, ct) => await sp.GetRequiredService<ISagaStateStore<TState>>()
                .DeleteAsync(id, ct).ConfigureAwait(false),
            Routes = _routes,
        };
    }

    private static void EnsureImplements(Type handlerInterface)
    {
        if (!handlerInterface.IsAssignableFrom(typeof(TSaga)))
            throw new InvalidOperationException(
                $"Saga '{typeof(TSaga).Name}' must implement '{handlerInterface.Name}' to register this message route.");
    }
}

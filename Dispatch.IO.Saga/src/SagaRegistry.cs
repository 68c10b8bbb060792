using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dispatch.IO.Saga;

/// <summary>
/// A saga's generated message routes: its starter type, how to correlate each handled message, and
/// how to run the saga's <c>OnMessage</c> for a handled type. Built by the generated
/// <see cref="SagaRegistrationFactoryAttribute"/> method and invoked by the coordinator.
/// </summary>
internal sealed class SagaMessageRoute
{
    /// <summary>True when this message type starts the saga (creates an instance when none exists).</summary>
    public required bool IsStarter { get; init; }

    /// <summary>Extracts the correlation id from a message, by C# type, without reflection.</summary>
    public required Func<object, string> Correlate { get; init; }

    /// <summary>Invokes the saga's <c>OnMessage</c> overload for this message type.</summary>
    public required Func<ISagaInstance, object, CancellationToken, Task> Invoke { get; init; }
}

/// <summary>
/// A registered <see cref="SagaRegistrationFactoryAttribute"/> site: the saga's name, state type,
/// how to create/load/save/delete each state, and its per-handled-message routes. Captured as
/// closures so the coordinator avoids Activator/MakeGenericType in the hot path.
/// </summary>
internal sealed class SagaRegistration
{
    public required string Name { get; init; }
    public required Type SagaType { get; init; }
    public required Type StateType { get; init; }
    public required Func<string, ISagaState> CreateState { get; init; }
    public required Func<IServiceProvider, string, CancellationToken, Task<ISagaState?>> LoadState { get; init; }
    public required Func<IServiceProvider, ISagaState, CancellationToken, Task> SaveState { get; init; }
    public required Func<IServiceProvider, string, CancellationToken, Task> DeleteState { get; init; }
    public required IReadOnlyDictionary<Type, SagaMessageRoute> Routes { get; init; }
}

/// <summary>
/// Routes a bus message to the sagas registered through <c>AddSaga</c>. Keyed by the C# type of
/// each message a saga declared on its <see cref="SagaAttribute"/>, so a single message type may
/// wake several sagas; each is routed and correlated independently.
/// </summary>
internal sealed class SagaRegistry
{
    private readonly List<SagaRegistration> _registrations = [];
    /// <summary>
    /// A message type maps to every (saga, route) pair that handles it, in the order the sagas were
    /// added.
    /// </summary>
    private readonly Dictionary<Type, List<(SagaRegistration Registration, SagaMessageRoute Route)>> _byMessage = [];

    /// <summary>
    /// Not synchronized; registrations are expected to finish before any lookups begin.
    /// </summary>
    public void Add(SagaRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        _registrations.Add(registration);
        foreach ((Type messageType, SagaMessageRoute route) in registration.Routes)
        {
            if (!_byMessage.TryGetValue(messageType, out List<(SagaRegistration, SagaMessageRoute)>? bucket))
            {
                bucket = [];
                _byMessage[messageType] = bucket;
            }

            // Adding the same registration twice adds the pair twice, and the message is then
            // dispatched twice.
            bucket.Add((registration, route));
        }
    }

    public IReadOnlyList<(SagaRegistration Registration, SagaMessageRoute Route)> ResolveFor(Type messageType)
    {
        ArgumentNullException.ThrowIfNull(messageType);
        // The stored bucket is returned as is, so callers must not cast it back to a list and
        // change it.
        return _byMessage.TryGetValue(messageType, out List<(SagaRegistration, SagaMessageRoute)>? bucket)
            ? bucket
            : [];
    }

    /// <summary>
    /// Resolves the routing target for a fired timeout: the named saga's route for the timeout's
    /// concrete message type. Null when the saga is unknown (deleted/never registered) or no longer
    /// declares that message type. A matching starter route is returned only for defensive logging;
    /// the coordinator rejects starter timeout redelivery.
    /// </summary>
    public (SagaRegistration Registration, SagaMessageRoute Route)? ResolveTimeout(string sagaName, Type messageType)
    {
        ArgumentNullException.ThrowIfNull(sagaName);
        ArgumentNullException.ThrowIfNull(messageType);

        // A linear scan that returns the first registration with the name, so a duplicate saga
        // name hides any later ones.
        foreach (SagaRegistration registration in _registrations)
        {
            if (string.Equals(registration.Name, sagaName, StringComparison.Ordinal) &&
                registration.Routes.TryGetValue(messageType, out SagaMessageRoute? route))
            {
                return (registration, route);
            }
        }

        return null;
    }

    /// <summary>Finds the name of the first registered saga whose state type is <paramref name="stateType"/>.</summary>
    public string? FindNameByStateType(Type stateType)
    {
        ArgumentNullException.ThrowIfNull(stateType);

        foreach (SagaRegistration registration in _registrations)
        {
            // Exact type equality: a state subclass does not match, and if several sagas share a
            // state type the first one added wins.
            if (registration.StateType == stateType)
            {
                return registration.Name;
            }
        }

        return null;
    }
}

/*
 * Declares one asynchronous operation that fires a transition, named by string, on an entity
 * reference. It takes the scheme, the actor, context and form input, and event context is
 * optional.
 */
using ValraVan.Entities.Abstractions;

namespace ValraVan.Lifecycle.Abstractions;

/// <summary>Fires a lifecycle transition on an entity.</summary>
public interface ILifecycleEnginePort
{
    Task<TransitionResult> FireAsync(
        LifecycleScheme scheme,
        EntityRef entity,
        LifecycleActor actor,
        string transitionName,
        IReadOnlyDictionary<string, object?> context,
        IReadOnlyDictionary<string, object?> formInput,
        IReadOnlyDictionary<string, string>? eventContext = null,
        CancellationToken ct = default);
}

/*
 * Records one lifecycle action on an inbox aggregate, with its origin, sequence number, time,
 * acting scope and extra string properties.
 */
namespace ValraVan.Plugin.Abstractions.Inbox;

public sealed record InboxLifecycleEvent(
    string AggregateKey,
    string Source,
    ValraVan.Domain.Inbox.InboxLifecycleAction Action,
    ValraVan.Domain.Inbox.InboxLifecycleOrigin Origin,
    long LifecycleSequence,
    DateTime At,
    ScopeContext ActorScope,
    IReadOnlyDictionary<string, string> Properties);
